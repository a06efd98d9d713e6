/*
 * Builds the protobuf reflection data for a set of download-status messages and defines
 * WsDownloadStatusRequest, a message that carries at most one of four request payloads in the
 * oneof "MessageType". A static constructor decodes an embedded serialized descriptor, links it to
 * the shared descriptor it depends on, and registers each message's CLR type, parser and property
 * names; each message's Descriptor property then picks its entry out of that file descriptor by
 * position. WsDownloadStatusRequest keeps the active payload in a single object field next to a
 * case enum. Equality, hashing, sizing, writing and merging all branch on that case. Parsing reads
 * tags in a loop: known field tags go to the matching payload, and every other tag goes into an
 * unknown-field set, so unrecognized data is written back out on serialization.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
using LorriNo.Sync.Protobuf.Shared;
namespace LorriNo.Sync.Protobuf.DownloadState {

  /// <summary>Holder for reflection information generated from sync_download_status.proto</summary>
  public static class SyncDownloadStatusReflection {
    #region Descriptor

    /// <summary>
    /// Set once by the static constructor. The runtime runs that constructor before the first
    /// access to any static member of this class, so the field is filled in by the time Descriptor
    /// is read.
    /// </summary>
    private static pbr::FileDescriptor descriptor;


    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Runs only once per application domain. It turns the embedded bytes into a FileDescriptor,
    /// and every message descriptor in this file is read from that object.
    /// </summary>
    static SyncDownloadStatusReflection() {
      // The concatenated base64 pieces decode to the serialized descriptor bytes for the .proto
      // file. The pieces must stay byte-for-byte intact, because any change makes
      // FromGeneratedCode fail or describe different messages.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChpzeW5jX2Rvd25sb2FkX3N0YXR1cy5wcm90bxInRHVhbG9nRHJpdmUuU3lu",
            "Yy5Qcm90b2J1Zi5Eb3dubG9hZFN0YXRlGgxzaGFyZWQucHJvdG8iqgMKF1dz",
            "RG93bmxvYWRTdGF0dXNSZXF1ZXN0ElYKDVN0YXJ0RG93bmxvYWQYASABKAsy",
            "PS5EdWFsb2dEcml2ZS5TeW5jLlByb3RvYnVmLkRvd25sb2FkU3RhdGUuU3Rh",
            "cnREb3dubG9hZFJlcXVlc3RIABJcChBEb3dubG9hZENvbXBsZXRlGAIgASgL",
            "MkAuRHVhbG9nRHJpdmUuU3luYy5Qcm90b2J1Zi5Eb3dubG9hZFN0YXRlLkRv",
            "d25sb2FkQ29tcGxldGVSZXF1ZXN0SAASZAoURG93bmxvYWRGaWxlUHJvZ3Jl",
            "c3MYAyABKAsyRC5EdWFsb2dEcml2ZS5TeW5jLlByb3RvYnVmLkRvd25sb2Fk",
            "U3RhdGUuRG93bmxvYWRGaWxlUHJvZ3Jlc3NSZXF1ZXN0SAASZAoURG93bmxv",
            "YWRGaWxlQ29tcGxldGUYBCABKAsyRC5EdWFsb2dEcml2ZS5TeW5jLlByb3Rv",
            "YnVmLkRvd25sb2FkU3RhdGUuRG93bmxvYWRGaWxlQ29tcGxldGVSZXF1ZXN0",
            "SABCDQoLTWVzc2FnZVR5cGUirwMKGFdzRG93bmxvYWRTdGF0dXNSZXNwb25z",
            "ZRJXCg1TdGFydERvd25sb2FkGAEgASgLMj4uRHVhbG9nRHJpdmUuU3luYy5Q",
            "cm90b2J1Zi5Eb3dubG9hZFN0YXRlLlN0YXJ0RG93bmxvYWRSZXNwb25zZUgA",
            "El0KEERvd25sb2FkQ29tcGxldGUYAiABKAsyQS5EdWFsb2dEcml2ZS5TeW5j",
            "LlByb3RvYnVmLkRvd25sb2FkU3RhdGUuRG93bmxvYWRDb21wbGV0ZVJlc3Bv",
            "bnNlSAASZQoURG93bmxvYWRGaWxlUHJvZ3Jlc3MYAyABKAsyRS5EdWFsb2dE",
            "cml2ZS5TeW5jLlByb3RvYnVmLkRvd25sb2FkU3RhdGUuRG93bmxvYWRGaWxl",
            "UHJvZ3Jlc3NSZXNwb25zZUgAEmUKFERvd25sb2FkRmlsZUNvbXBsZXRlGAQg",
            "ASgLMkUuRHVhbG9nRHJpdmUuU3luYy5Qcm90b2J1Zi5Eb3dubG9hZFN0YXRl",
            "LkRvd25sb2FkRmlsZUNvbXBsZXRlUmVzcG9uc2VIAEINCgtNZXNzYWdlVHlw",
            "ZSI6ChRTdGFydERvd25sb2FkUmVxdWVzdBIOCgZUYXNrSWQYASABKAwSEgoK",
            "RG93bmxvYWRJZBgCIAEoDCK6AQoVU3RhcnREb3dubG9hZFJlc3BvbnNlEk4K",
            "BlJlc3VsdBgBIAEoCzI8LkR1YWxvZ0RyaXZlLlN5bmMuUHJvdG9idWYuRG93",
            "bmxvYWRTdGF0ZS5Eb3dubG9hZFN0YXJ0UmVzdWx0SAASQgoFRXJyb3IYAiAB",
            "KAsyMS5EdWFsb2dEcml2ZS5TeW5jLlByb3RvYnVmLlNoYXJlZC5HcnBjRXJy",
            "b3JSZXN1bHRIAEINCgtNZXNzYWdlVHlwZSIpChNEb3dubG9hZFN0YXJ0UmVz",
            "dWx0EhIKCkRvd25sb2FkSWQYASABKAwikgMKE1JlcG9ydFN0YXR1c1JlcXVl",
            "c3QSQgoFRXJyb3IYASABKAsyMS5EdWFsb2dEcml2ZS5TeW5jLlByb3RvYnVm",
            "LlNoYXJlZC5HcnBjRXJyb3JSZXN1bHRIABJcChBEb3dubG9hZENvbXBsZXRl",
            "GAIgASgLMkAuRHVhbG9nRHJpdmUuU3luYy5Qcm90b2J1Zi5Eb3dubG9hZFN0",
            "YXRlLkRvd25sb2FkQ29tcGxldGVSZXF1ZXN0SAASZAoURG93bmxvYWRGaWxl",
            "UHJvZ3Jlc3MYAyABKAsyRC5EdWFsb2dEcml2ZS5TeW5jLlByb3RvYnVmLkRv",
            "d25sb2FkU3RhdGUuRG93bmxvYWRGaWxlUHJvZ3Jlc3NSZXF1ZXN0SAASZAoU",
            "RG93bmxvYWRGaWxlQ29tcGxldGUYBCABKAsyRC5EdWFsb2dEcml2ZS5TeW5j",
            "LlByb3RvYnVmLkRvd25sb2FkU3RhdGUuRG93bmxvYWRGaWxlQ29tcGxldGVS",
            "ZXF1ZXN0SABCDQoLTWVzc2FnZVR5cGUiPQoXRG93bmxvYWRDb21wbGV0ZVJl",
            "cXVlc3QSDgoGVGFza0lkGAEgASgMEhIKCkRvd25sb2FkSWQYAiABKAwidQob",
            "RG93bmxvYWRGaWxlUHJvZ3Jlc3NSZXF1ZXN0Eg4KBlRhc2tJZBgBIAEoDBIW",
            "Cg5UcmFuc21pc3Npb25JZBgCIAEoDBIXCg9CbG9iU3RvcmVGaWxlSWQYAyAB",
            "KAwSFQoNUHJvZ3Jlc3NCeXRlcxgEIAEoAyJ4ChtEb3dubG9hZEZpbGVDb21w",
            "bGV0ZVJlcXVlc3QSDgoGVGFza0lkGAEgASgMEhYKDlRyYW5zbWlzc2lvbklk",
            "GAIgASgMEhcKD0Jsb2JTdG9yZUZpbGVJZBgDIAEoDBIYChBUcmFuc21pdHRl",
            "ZEJ5dGVzGAQgASgDIpYDChRSZXBvcnRTdGF0dXNSZXNwb25zZRJCCgVFcnJv",
            "chgBIAEoCzIxLkR1YWxvZ0RyaXZlLlN5bmMuUHJvdG9idWYuU2hhcmVkLkdy",
            "cGNFcnJvclJlc3VsdEgAEl0KEERvd25sb2FkQ29tcGxldGUYAiABKAsyQS5E",
            "dWFsb2dEcml2ZS5TeW5jLlByb3RvYnVmLkRvd25sb2FkU3RhdGUuRG93bmxv",
            "YWRDb21wbGV0ZVJlc3BvbnNlSAASZQoURG93bmxvYWRGaWxlUHJvZ3Jlc3MY",
            "AyABKAsyRS5EdWFsb2dEcml2ZS5TeW5jLlByb3RvYnVmLkRvd25sb2FkU3Rh",
            "dGUuRG93bmxvYWRGaWxlUHJvZ3Jlc3NSZXNwb25zZUgAEmUKFERvd25sb2Fk",
            "RmlsZUNvbXBsZXRlGAQgASgLMkUuRHVhbG9nRHJpdmUuU3luYy5Qcm90b2J1",
            "Zi5Eb3dubG9hZFN0YXRlLkRvd25sb2FkRmlsZUNvbXBsZXRlUmVzcG9uc2VI",
            "AEINCgtNZXNzYWdlVHlwZSKnAQoYRG93bmxvYWRDb21wbGV0ZVJlc3BvbnNl",
            "EjgKBUVtcHR5GAEgASgLMicuRHVhbG9nRHJpdmUuU3luYy5Qcm90b2J1Zi5T",
            "aGFyZWQuRW1wdHlIABJCCgVFcnJvchgCIAEoCzIxLkR1YWxvZ0RyaXZlLlN5",
            "bmMuUHJvdG9idWYuU2hhcmVkLkdycGNFcnJvclJlc3VsdEgAQg0KC01lc3Nh",
            "Z2VUeXBlIqsBChxEb3dubG9hZEZpbGVDb21wbGV0ZVJlc3BvbnNlEjgKBUVt",
            "cHR5GAEgASgLMicuRHVhbG9nRHJpdmUuU3luYy5Qcm90b2J1Zi5TaGFyZWQu",
            "RW1wdHlIABJCCgVFcnJvchgCIAEoCzIxLkR1YWxvZ0RyaXZlLlN5bmMuUHJv",
            "dG9idWYuU2hhcmVkLkdycGNFcnJvclJlc3VsdEgAQg0KC01lc3NhZ2VUeXBl",
            "IqsBChxEb3dubG9hZEZpbGVQcm9ncmVzc1Jlc3BvbnNlEjgKBUVtcHR5GAEg",
            "ASgLMicuRHVhbG9nRHJpdmUuU3luYy5Qcm90b2J1Zi5TaGFyZWQuRW1wdHlI",
            "ABJCCgVFcnJvchgCIAEoCzIxLkR1YWxvZ0RyaXZlLlN5bmMuUHJvdG9idWYu",
            "U2hhcmVkLkdycGNFcnJvclJlc3VsdEgAQg0KC01lc3NhZ2VUeXBlYgZwcm90",
            "bzM="));
      // The dependency array supplies the shared descriptor, so fields typed with shared messages
      // can be resolved. Reading SharedReflection.Descriptor here also forces that class's static
      // initialization to finish first. The two leading nulls mean no file-level enums or
      // extensions are registered. The nested list has thirteen entries, one per message. They are
      // matched to the descriptor's messages by position, so their order must follow the message
      // order in the descriptor.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::LorriNo.Sync.Protobuf.Shared.SharedReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadState.WsDownloadStatusRequest), global::LorriNo.Sync.Protobuf.DownloadState.WsDownloadStatusRequest.Parser, new[]{ "StartDownload", "DownloadComplete", "DownloadFileProgress", "DownloadFileComplete" }, new[]{ "MessageType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadState.WsDownloadStatusResponse), global::LorriNo.Sync.Protobuf.DownloadState.WsDownloadStatusResponse.Parser, new[]{ "StartDownload", "DownloadComplete", "DownloadFileProgress", "DownloadFileComplete" }, new[]{ "MessageType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadState.StartDownloadRequest), global::LorriNo.Sync.Protobuf.DownloadState.StartDownloadRequest.Parser, new[]{ "TaskId", "DownloadId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadState.StartDownloadResponse), global::LorriNo.Sync.Protobuf.DownloadState.StartDownloadResponse.Parser, new[]{ "Result", "Error" }, new[]{ "MessageType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadState.DownloadStartResult), global::LorriNo.Sync.Protobuf.DownloadState.DownloadStartResult.Parser, new[]{ "DownloadId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadState.ReportStatusRequest), global::LorriNo.Sync.Protobuf.DownloadState.ReportStatusRequest.Parser, new[]{ "Error", "DownloadComplete", "DownloadFileProgress", "DownloadFileComplete" }, new[]{ "MessageType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadState.DownloadCompleteRequest), global::LorriNo.Sync.Protobuf.DownloadState.DownloadCompleteRequest.Parser, new[]{ "TaskId", "DownloadId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileProgressRequest), global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileProgressRequest.Parser, new[]{ "TaskId", "TransmissionId", "BlobStoreFileId", "ProgressBytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileCompleteRequest), global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileCompleteRequest.Parser, new[]{ "TaskId", "TransmissionId", "BlobStoreFileId", "TransmittedBytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadState.ReportStatusResponse), global::LorriNo.Sync.Protobuf.DownloadState.ReportStatusResponse.Parser, new[]{ "Error", "DownloadComplete", "DownloadFileProgress", "DownloadFileComplete" }, new[]{ "MessageType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadState.DownloadCompleteResponse), global::LorriNo.Sync.Protobuf.DownloadState.DownloadCompleteResponse.Parser, new[]{ "Empty", "Error" }, new[]{ "MessageType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileCompleteResponse), global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileCompleteResponse.Parser, new[]{ "Empty", "Error" }, new[]{ "MessageType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileProgressResponse), global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileProgressResponse.Parser, new[]{ "Empty", "Error" }, new[]{ "MessageType" }, null, null, null)
          }));
    }
    #endregion
  }
  #region Messages
  /// <summary>
  /// Request message whose content is exactly one of four payload kinds, or none. The kind is
  /// tracked by messageTypeCase_, and the payload is stored in messageType_.
  /// </summary>
  public sealed class WsDownloadStatusRequest : pb::IMessage<WsDownloadStatusRequest>, pb::IBufferMessage {
    /// <summary>
    /// The factory lambda gives the parser a fresh empty instance for every parse, so parsed
    /// messages never share state.
    /// </summary>
    private static readonly pb::MessageParser<WsDownloadStatusRequest> _parser = new pb::MessageParser<WsDownloadStatusRequest>(() => new WsDownloadStatusRequest());
    /// <summary>
    /// Stays null until an unrecognized tag is parsed or merged in, which is why every use below
    /// checks for null first.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<WsDownloadStatusRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Index 0 matches this message's position in the registration list of the static
      // constructor.
      get { return global::LorriNo.Sync.Protobuf.DownloadState.SyncDownloadStatusReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public WsDownloadStatusRequest() {
    }

    /// <summary>
    /// Copies only the payload that matches other's active case, using Clone so the copy shares no
    /// payload object with the source. When other's case is None, the switch does nothing and the
    /// copy stays empty.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public WsDownloadStatusRequest(WsDownloadStatusRequest other) : this() {
      switch (other.MessageTypeCase) {
        case MessageTypeOneofCase.StartDownload:
          StartDownload = other.StartDownload.Clone();
          break;
        case MessageTypeOneofCase.DownloadComplete:
          DownloadComplete = other.DownloadComplete.Clone();
          break;
        case MessageTypeOneofCase.DownloadFileProgress:
          DownloadFileProgress = other.DownloadFileProgress.Clone();
          break;
        case MessageTypeOneofCase.DownloadFileComplete:
          DownloadFileComplete = other.DownloadFileComplete.Clone();
          break;
      }

      // Unknown fields are carried over as well, so the copy writes the same extra fields as the
      // source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public WsDownloadStatusRequest Clone() {
      // Delegates to the copy constructor, so the clone's payload is a separate object from this
      // one's.
      return new WsDownloadStatusRequest(this);
    }

    /// <summary>Field number for the "StartDownload" field.</summary>
    public const int StartDownloadFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::LorriNo.Sync.Protobuf.DownloadState.StartDownloadRequest StartDownload {
      // Returns null unless StartDownload is the active case, so reading an inactive payload
      // property is harmless and never throws a cast error.
      get { return messageTypeCase_ == MessageTypeOneofCase.StartDownload ? (global::LorriNo.Sync.Protobuf.DownloadState.StartDownloadRequest) messageType_ : null; }
      set {
        // Every payload setter writes the same messageType_ field. Assigning one kind therefore
        // drops any other kind: after StartDownload is set, setting DownloadComplete makes
        // StartDownload read as null.
        messageType_ = value;
        // Assigning null resets the case to None instead of leaving a case that points at no
        // payload.
        messageTypeCase_ = value == null ? MessageTypeOneofCase.None : MessageTypeOneofCase.StartDownload;
      }
    }

    /// <summary>Field number for the "DownloadComplete" field.</summary>
    public const int DownloadCompleteFieldNumber = 2;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::LorriNo.Sync.Protobuf.DownloadState.DownloadCompleteRequest DownloadComplete {
      // Like the other payload getters, this returns the stored object only while DownloadComplete
      // is the active case.
      get { return messageTypeCase_ == MessageTypeOneofCase.DownloadComplete ? (global::LorriNo.Sync.Protobuf.DownloadState.DownloadCompleteRequest) messageType_ : null; }
      set {
        messageType_ = value;
        messageTypeCase_ = value == null ? MessageTypeOneofCase.None : MessageTypeOneofCase.DownloadComplete;
      }
    }

    /// <summary>Field number for the "DownloadFileProgress" field.</summary>
    public const int DownloadFileProgressFieldNumber = 3;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileProgressRequest DownloadFileProgress {
      // Returns null whenever another case, or None, is active.
      get { return messageTypeCase_ == MessageTypeOneofCase.DownloadFileProgress ? (global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileProgressRequest) messageType_ : null; }
      set {
        messageType_ = value;
        messageTypeCase_ = value == null ? MessageTypeOneofCase.None : MessageTypeOneofCase.DownloadFileProgress;
      }
    }

    /// <summary>Field number for the "DownloadFileComplete" field.</summary>
    public const int DownloadFileCompleteFieldNumber = 4;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileCompleteRequest DownloadFileComplete {
      // Returns null whenever another case, or None, is active.
      get { return messageTypeCase_ == MessageTypeOneofCase.DownloadFileComplete ? (global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileCompleteRequest) messageType_ : null; }
      set {
        messageType_ = value;
        messageTypeCase_ = value == null ? MessageTypeOneofCase.None : MessageTypeOneofCase.DownloadFileComplete;
      }
    }

    /// <summary>
    /// The one storage slot shared by all four payload properties. Its meaning depends on
    /// messageTypeCase_, and the two are always updated together.
    /// </summary>
    private object messageType_;
    /// <summary>Enum of possible cases for the "MessageType" oneof.</summary>
    public enum MessageTypeOneofCase {
      /// <summary>
      /// None marks the state with no payload. Each other member has the same value as its field
      /// number, and GetHashCode mixes that value into the hash.
      /// </summary>
      None = 0,
      StartDownload = 1,
      DownloadComplete = 2,
      DownloadFileProgress = 3,
      DownloadFileComplete = 4,
    }
    private MessageTypeOneofCase messageTypeCase_ = MessageTypeOneofCase.None;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public MessageTypeOneofCase MessageTypeCase {
      get { return messageTypeCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearMessageType() {
      messageTypeCase_ = MessageTypeOneofCase.None;
      messageType_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      // A null or a non-WsDownloadStatusRequest argument becomes null through the as cast, and the
      // typed overload then returns false.
      return Equals(other as WsDownloadStatusRequest);
    }

    /// <summary>
    /// Compares each payload property in turn; an inactive payload reads as null on both sides and
    /// compares equal. After that the active case and the unknown fields must also match.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(WsDownloadStatusRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (!object.Equals(StartDownload, other.StartDownload)) return false;
      if (!object.Equals(DownloadComplete, other.DownloadComplete)) return false;
      if (!object.Equals(DownloadFileProgress, other.DownloadFileProgress)) return false;
      if (!object.Equals(DownloadFileComplete, other.DownloadFileComplete)) return false;
      if (MessageTypeCase != other.MessageTypeCase) return false;
      // The static Equals call treats two null unknown-field sets as equal, so messages that never
      // saw unknown tags can still compare equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      int hash = 1;
      // Only the active payload adds to the hash, because the getters of inactive cases return
      // null.
      if (messageTypeCase_ == MessageTypeOneofCase.StartDownload) hash ^= StartDownload.GetHashCode();
      if (messageTypeCase_ == MessageTypeOneofCase.DownloadComplete) hash ^= DownloadComplete.GetHashCode();
      if (messageTypeCase_ == MessageTypeOneofCase.DownloadFileProgress) hash ^= DownloadFileProgress.GetHashCode();
      if (messageTypeCase_ == MessageTypeOneofCase.DownloadFileComplete) hash ^= DownloadFileComplete.GetHashCode();
      // Mixes the case number in, so equal-hashing payloads held in different cases still tend to
      // produce different hashes.
      hash ^= (int) messageTypeCase_;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      // Produces a JSON-style diagnostic text of the message, which is useful for logs and
      // debugging.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage calls back into InternalWriteTo below, which does the actual field
      // encoding.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // At most one of these four branches runs, because only the active case is written.
      if (messageTypeCase_ == MessageTypeOneofCase.StartDownload) {
        // A tag is the field number shifted left by 3, plus the wire type. Here it is 1 << 3 | 2
        // (length-delimited) = 10. The later tags follow the same rule: 18, 26 and 34 are fields
        // 2, 3 and 4.
        output.WriteRawTag(10);
        output.WriteMessage(StartDownload);
      }
      if (messageTypeCase_ == MessageTypeOneofCase.DownloadComplete) {
        output.WriteRawTag(18);
        output.WriteMessage(DownloadComplete);
      }
      if (messageTypeCase_ == MessageTypeOneofCase.DownloadFileProgress) {
        output.WriteRawTag(26);
        output.WriteMessage(DownloadFileProgress);
      }
      if (messageTypeCase_ == MessageTypeOneofCase.DownloadFileComplete) {
        output.WriteRawTag(34);
        output.WriteMessage(DownloadFileComplete);
      }
      // Unknown fields are written after the known ones, so data this class does not recognize
      // still reaches the output.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      // Must agree exactly with what InternalWriteTo emits, because callers use it to size buffers
      // and length prefixes.
      int size = 0;
      if (messageTypeCase_ == MessageTypeOneofCase.StartDownload) {
        // The 1 counts the one-byte tag, since tags below 128 fit in a single varint byte.
        // ComputeMessageSize adds the length prefix and the body. For example, a 5-byte payload
        // costs 1 + 1 + 5 = 7 bytes.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(StartDownload);
      }
      if (messageTypeCase_ == MessageTypeOneofCase.DownloadComplete) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(DownloadComplete);
      }
      if (messageTypeCase_ == MessageTypeOneofCase.DownloadFileProgress) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(DownloadFileProgress);
      }
      if (messageTypeCase_ == MessageTypeOneofCase.DownloadFileComplete) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(DownloadFileComplete);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(WsDownloadStatusRequest other) {
      if (other == null) {
        return;
      }
      switch (other.MessageTypeCase) {
        case MessageTypeOneofCase.StartDownload:
          // If this message holds a different kind, or no payload at all, the getter returns null.
          // A new instance then replaces the old payload, so an existing payload of another kind
          // is dropped rather than combined.
          if (StartDownload == null) {
            StartDownload = new global::LorriNo.Sync.Protobuf.DownloadState.StartDownloadRequest();
          }
          // The merge happens field by field inside the payload, so fields already set here are
          // kept unless other's payload sets them too.
          StartDownload.MergeFrom(other.StartDownload);
          break;
        case MessageTypeOneofCase.DownloadComplete:
          if (DownloadComplete == null) {
            DownloadComplete = new global::LorriNo.Sync.Protobuf.DownloadState.DownloadCompleteRequest();
          }
          DownloadComplete.MergeFrom(other.DownloadComplete);
          break;
        case MessageTypeOneofCase.DownloadFileProgress:
          if (DownloadFileProgress == null) {
            DownloadFileProgress = new global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileProgressRequest();
          }
          DownloadFileProgress.MergeFrom(other.DownloadFileProgress);
          break;
        case MessageTypeOneofCase.DownloadFileComplete:
          if (DownloadFileComplete == null) {
            DownloadFileComplete = new global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileCompleteRequest();
          }
          DownloadFileComplete.MergeFrom(other.DownloadFileComplete);
          break;
      }

      // Combines both unknown-field sets, so extra data from each message is kept.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage calls back into InternalMergeFrom, which decodes the fields.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or the current length limit, and the loop stops
      // there.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Any tag that is not handled below, including known fields sent with an unexpected
            // wire type, is kept in the unknown-field set rather than rejected.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A fresh builder is filled and then assigned. If the same field appears more than
            // once in the input, the pre-merge below makes the occurrences combine instead of the
            // last one replacing the earlier ones.
            global::LorriNo.Sync.Protobuf.DownloadState.StartDownloadRequest subBuilder = new global::LorriNo.Sync.Protobuf.DownloadState.StartDownloadRequest();
            // The earlier value is folded in only when StartDownload is already the active case. A
            // payload of another kind is not merged, and the setter below replaces it.
            if (messageTypeCase_ == MessageTypeOneofCase.StartDownload) {
              subBuilder.MergeFrom(StartDownload);
            }
            // Reads the length-prefixed bytes and merges them into the builder.
            input.ReadMessage(subBuilder);
            // The setter switches the active case to StartDownload.
            StartDownload = subBuilder;
            break;
          }
          case 18: {
            // Same pattern for field 2: a repeated DownloadComplete merges into the previous one,
            // while a payload of another kind is replaced.
            global::LorriNo.Sync.Protobuf.DownloadState.DownloadCompleteRequest subBuilder = new global::LorriNo.Sync.Protobuf.DownloadState.DownloadCompleteRequest();
            if (messageTypeCase_ == MessageTypeOneofCase.DownloadComplete) {
              subBuilder.MergeFrom(DownloadComplete);
            }
            input.ReadMessage(subBuilder);
            DownloadComplete = subBuilder;
            break;
          }
          case 26: {
            // Same pattern for field 3, with DownloadFileProgress becoming the active case once
            // the builder is assigned.
            global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileProgressRequest subBuilder = new global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileProgressRequest();
            if (messageTypeCase_ == MessageTypeOneofCase.DownloadFileProgress) {
              subBuilder.MergeFrom(DownloadFileProgress);
            }
            input.ReadMessage(subBuilder);
            DownloadFileProgress = subBuilder;
            break;
          }
          case 34: {
            // Same pattern for field 4. The last oneof field read from the input decides which
            // case is active after parsing.
            global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileCompleteRequest subBuilder = new global::LorriNo.Sync.Protobuf.DownloadState.DownloadFileCompleteRequest();
            if (messageTypeCase_ == MessageTypeOneofCase.DownloadFileComplete) {
              subBuilder.MergeFrom(DownloadFileComplete);
            }
            input.ReadMessage(subBuilder);
            DownloadFileComplete = subBuilder;
            break;
          }
        }
      }
    }

  }
  #endregion
}

#endregion Designer generated code
