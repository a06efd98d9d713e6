/*
 * Builds and exposes the protobuf file descriptor for the sync message types, so Google.Protobuf
 * reflection can map wire fields onto the C# message classes. The static constructor decodes an
 * embedded descriptor from Base64 text and passes it to FileDescriptor.FromGeneratedCode. It also
 * passes a table that binds each message class to its parser and property names. The result is
 * stored in a private static field, which the Descriptor property returns. The runtime finishes
 * that constructor before any read of Descriptor completes, so callers need no setup call of their
 * own.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Messages
/// <summary>Holder for reflection information generated from proto/sync_messages.proto</summary>
public static class SyncMessagesReflection {
  #region Descriptor
  /// <summary>File descriptor for proto/sync_messages.proto</summary>
  public static pbr::FileDescriptor Descriptor {
    // The first read of this property makes the runtime run the static constructor below, so the
    // field is already filled when it is returned here.
    get { return descriptor; }
  }
  /// <summary>
  /// Assigned once, in the static constructor; no other code shown writes to it.
  /// </summary>
  private static pbr::FileDescriptor descriptor;

  /// <summary>
  /// The runtime runs a static constructor at most once and holds other threads until it finishes,
  /// so concurrent first reads of Descriptor all get the same instance. If it throws, later uses of
  /// the class fail with a TypeInitializationException.
  /// </summary>
  static SyncMessagesReflection() {
    // The descriptor bytes are stored as Base64 split across many string literals and joined with
    // string.Concat. They are only decoded into a byte array here; FromGeneratedCode parses them
    // below.
    byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
          "Chlwcm90by9zeW5jX21lc3NhZ2VzLnByb3RvIuACCgpTeW5jU291cmNlEiQK",
          "CGluaXRpYXRlGAEgASgLMhAuSW5pdGlhdGVSZXF1ZXN0SAASPQoVY2hlY2tf",
          "Y2h1bmtfZXhpc3RlbmNlGAIgASgLMhwuQ2hlY2tDaHVua0V4aXN0ZW5jZVJl",
          "c3BvbnNlSAASMQoPdHJhbnNmZXJfY2h1bmtzGAMgASgLMhYuVHJhbnNmZXJD",
          "aHVua1Jlc3BvbnNlSAASLwoSaW5pdGlhdGVfcmVmX2NvdW50GAQgASgLMhEu",
          "UmVmQ291bnRSZXNwb25zZUgAEisKDHNldF90b3BfaGFzaBgFIAEoCzITLlNl",
          "dFRvcEhhc2hSZXNwb25zZUgAEiYKDWRvbmVfcmVzcG9uc2UYBiABKAsyDS5E",
          "b25lUmVzcG9uc2VIABIpCg9yZWZfY291bnRfcmVwbHkYZCABKAsyDi5SZWZD",
          "b3VudFJlcGx5SABCCQoHbWVzc2FnZSLqAgoPU3luY0Rlc3RpbmF0aW9uEiUK",
          "CGluaXRpYXRlGAEgASgLMhEuSW5pdGlhdGVSZXNwb25zZUgAEioKCHByb2dy",
          "ZXNzGAIgASgLMhYuU3luY09wZXJhdGlvblByb2dyZXNzSAASPAoVY2hlY2tf",
          "Y2h1bmtfZXhpc3RlbmNlGAMgASgLMhsuQ2hlY2tDaHVua0V4aXN0ZW5jZVJl",
          "cXVlc3RIABIwCg90cmFuc2Zlcl9jaHVua3MYBCABKAsyFS5UcmFuc2ZlckNo",
          "dW5rUmVxdWVzdEgAEi4KEmluaXRpYXRlX3JlZl9jb3VudBgFIAEoCzIQLlJl",
          "ZkNvdW50UmVxdWVzdEgAEioKDHNldF90b3BfaGFzaBgGIAEoCzISLlNldFRv",
          "cEhhc2hSZXF1ZXN0SAASFQoEZG9uZRgHIAEoCzIFLkRvbmVIABIWCgVub19v",
          "cBgIIAEoCzIFLk5vT3BIAEIJCgdtZXNzYWdlIngKFFN5bmNPcGVyYXRpb25T",
          "dWNjZXNzEhMKC3RvdGFsX2J5dGVzGAEgASgDEhkKEWJ5dGVzX3RyYW5zZmVy",
          "cmVkGAIgASgDEhQKDHRvdGFsX2NodW5rcxgDIAEoBRIaChJjaHVua3NfdHJh",
          "bnNmZXJyZWQYBCABKAUiLQoUU3luY09wZXJhdGlvbkZhaWx1cmUSFQoNZXJy",
          "b3JfbWVzc2FnZRgBIAEoCSJHChVTeW5jT3BlcmF0aW9uUHJvZ3Jlc3MSEwoL",
          "dG90YWxfYnl0ZXMYASABKAMSGQoRYnl0ZXNfdHJhbnNmZXJyZWQYAiABKAMi",
          "UgoPSW5pdGlhdGVSZXF1ZXN0EhUKDWJsb2Jfc3RvcmVfaWQYASABKAkSEgoK",
          "Zm9yY2VfcHVsbBgCIAEoCBIUCgxwdWxsX3ZlcnNpb24YAyABKAUiNwoQSW5p",
          "dGlhdGVSZXNwb25zZRIQCgh0b3BfaGFzaBgBIAEoCRIRCgl0b3BfbGV2ZWwY",
          "AiABKAUiPAoaQ2hlY2tDaHVua0V4aXN0ZW5jZVJlcXVlc3QSDgoGaGFzaGVz",
          "GAEgAygJEg4KBnZlcmlmeRgCIAEoCCItChtDaGVja0NodW5rRXhpc3RlbmNl",
          "UmVzcG9uc2USDgoGaGFzaGVzGAEgAygJIjkKFFRyYW5zZmVyQ2h1bmtSZXF1",
          "ZXN0EiEKBWl0ZW1zGAEgAygLMhIuVHJhbnNmZXJDaHVua0l0ZW0iQgoRVHJh",
          "bnNmZXJDaHVua0l0ZW0SCwoDa2V5GAEgASgJEgwKBGRhdGEYAiABKAwSEgoK",
          "cmF3X2xlbmd0aBgDIAEoBSIXChVUcmFuc2ZlckNodW5rUmVzcG9uc2UiXQoP",
          "UmVmQ291bnRSZXF1ZXN0EhAKCHRvcF9oYXNoGAEgASgJEhEKCXRvcF9sZXZl",
          "bBgCIAEoBRIVCg1ibG9iX3N0b3JlX2lkGAMgASgJEg4KBmxlbmd0aBgEIAEo",
          "AyISChBSZWZDb3VudFJlc3BvbnNlIiYKDVJlZkNvdW50UmVwbHkSFQoNaXNf",
          "a2VlcF9hbGl2ZRgBIAEoCCJWChFTZXRUb3BIYXNoUmVxdWVzdBILCgNLZXkY",
          "ASABKAkSDQoFbGV2ZWwYAiABKAUSFQoNYmxvYl9zdG9yZV9pZBgDIAEoCRIO",
          "CgZsZW5ndGgYBCABKAMiFAoSU2V0VG9wSGFzaFJlc3BvbnNlImgKBERvbmUS",
          "FAoMdG90YWxfY2h1bmtzGAEgASgFEhoKEmNodW5rc190cmFuc2ZlcnJlZBgC",
          "IAEoBRITCgt0b3RhbF9ieXRlcxgDIAEoAxIZChFieXRlc190cmFuc2ZlcnJl",
          "ZBgEIAEoAyIOCgxEb25lUmVzcG9uc2UiBgoETm9PcGIGcHJvdG8z"));
    // The empty array means this descriptor declares no dependencies on other proto files. The
    // outer GeneratedClrTypeInfo has no type or parser and only carries the nested list. The
    // library pairs nested entries with the descriptor's messages by position, so reordering the
    // list would bind the wrong classes. Each entry gives a class, its static Parser and the
    // property names of its fields. SyncSource and SyncDestination also name the oneof "Message",
    // so at most one of their alternatives is set. Entries with a null field list, such as NoOp
    // and DoneResponse, describe empty messages.
    descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
        new pbr::FileDescriptor[] { },
        new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
          new pbr::GeneratedClrTypeInfo(typeof(global::SyncSource), global::SyncSource.Parser, new[]{ "Initiate", "CheckChunkExistence", "TransferChunks", "InitiateRefCount", "SetTopHash", "DoneResponse", "RefCountReply" }, new[]{ "Message" }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::SyncDestination), global::SyncDestination.Parser, new[]{ "Initiate", "Progress", "CheckChunkExistence", "TransferChunks", "InitiateRefCount", "SetTopHash", "Done", "NoOp" }, new[]{ "Message" }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::SyncOperationSuccess), global::SyncOperationSuccess.Parser, new[]{ "TotalBytes", "BytesTransferred", "TotalChunks", "ChunksTransferred" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::SyncOperationFailure), global::SyncOperationFailure.Parser, new[]{ "ErrorMessage" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::SyncOperationProgress), global::SyncOperationProgress.Parser, new[]{ "TotalBytes", "BytesTransferred" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::InitiateRequest), global::InitiateRequest.Parser, new[]{ "BlobStoreId", "ForcePull", "PullVersion" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::InitiateResponse), global::InitiateResponse.Parser, new[]{ "TopHash", "TopLevel" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::CheckChunkExistenceRequest), global::CheckChunkExistenceRequest.Parser, new[]{ "Hashes", "Verify" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::CheckChunkExistenceResponse), global::CheckChunkExistenceResponse.Parser, new[]{ "Hashes" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::TransferChunkRequest), global::TransferChunkRequest.Parser, new[]{ "Items" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::TransferChunkItem), global::TransferChunkItem.Parser, new[]{ "Key", "Data", "RawLength" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::TransferChunkResponse), global::TransferChunkResponse.Parser, null, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::RefCountRequest), global::RefCountRequest.Parser, new[]{ "TopHash", "TopLevel", "BlobStoreId", "Length" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::RefCountResponse), global::RefCountResponse.Parser, null, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::RefCountReply), global::RefCountReply.Parser, new[]{ "IsKeepAlive" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::SetTopHashRequest), global::SetTopHashRequest.Parser, new[]{ "Key", "Level", "BlobStoreId", "Length" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::SetTopHashResponse), global::SetTopHashResponse.Parser, null, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::Done), global::Done.Parser, new[]{ "TotalChunks", "ChunksTransferred", "TotalBytes", "BytesTransferred" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::DoneResponse), global::DoneResponse.Parser, null, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::NoOp), global::NoOp.Parser, null, null, null, null, null)
        }));
  }
  #endregion

}
#endregion


#endregion Designer generated code
