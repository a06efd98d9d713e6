#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LorriNo.Sync.Protobuf {

  /// <summary>Holder for reflection information generated from sync_upload_status.proto</summary>
  public static class SyncUploadStatusReflection {

    #region Descriptor
    /// <summary>File descriptor for sync_upload_status.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the descriptor built by the static constructor. The runtime runs that constructor
      // before the first access to any static member, so callers never see it unset.
      get { return descriptor; }
    }
    /// <summary>
    /// Written once, in the static constructor, and only read afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once per application domain, before any member of this class is first used, so the
    /// descriptor is built lazily and only one time.
    /// </summary>
    static SyncUploadStatusReflection() {
      // The concatenated Base64 chunks are the serialized schema bytes. Changing any chunk alters
      // or breaks the descriptor, and every message type index below depends on its message order.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChhzeW5jX3VwbG9hZF9zdGF0dXMucHJvdG8SGUR1YWxvZ0RyaXZlLlN5bmMu",
            "UHJvdG9idWYaDHNoYXJlZC5wcm90byLJAgoWV3NTdGF0dXNTZXJ2aWNlUmVx",
            "dWVzdBJECgtTdGFydFVwbG9hZBgBIAEoCzItLkR1YWxvZ0RyaXZlLlN5bmMu",
            "UHJvdG9idWYuU3RhcnRVcGxvYWRSZXF1ZXN0SAASSgoOVXBsb2FkQ29tcGxl",
            "dGUYAiABKAsyMC5EdWFsb2dEcml2ZS5TeW5jLlByb3RvYnVmLlVwbG9hZENv",
            "bXBsZXRlUmVxdWVzdEgAEkYKDEZpbGVQcm9ncmVzcxgDIAEoCzIuLkR1YWxv",
            "Z0RyaXZlLlN5bmMuUHJvdG9idWYuRmlsZVByb2dyZXNzUmVxdWVzdEgAEkYK",
            "DEZpbGVDb21wbGV0ZRgEIAEoCzIuLkR1YWxvZ0RyaXZlLlN5bmMuUHJvdG9i",
            "dWYuRmlsZUNvbXBsZXRlUmVxdWVzdEgAQg0KC01lc3NhZ2VUeXBlIs4CChdX",
            "c1N0YXR1c1NlcnZpY2VSZXNwb25zZRJFCgtTdGFydFVwbG9hZBgBIAEoCzIu",
            "LkR1YWxvZ0RyaXZlLlN5bmMuUHJvdG9idWYuU3RhcnRVcGxvYWRSZXNwb25z",
            "ZUgAEksKDlVwbG9hZENvbXBsZXRlGAIgASgLMjEuRHVhbG9nRHJpdmUuU3lu",
            "Yy5Qcm90b2J1Zi5VcGxvYWRDb21wbGV0ZVJlc3BvbnNlSAASRwoMRmlsZVBy",
            "b2dyZXNzGAMgASgLMi8uRHVhbG9nRHJpdmUuU3luYy5Qcm90b2J1Zi5GaWxl",
            "UHJvZ3Jlc3NSZXNwb25zZUgAEkcKDEZpbGVDb21wbGV0ZRgEIAEoCzIvLkR1",
            "YWxvZ0RyaXZlLlN5bmMuUHJvdG9idWYuRmlsZUNvbXBsZXRlUmVzcG9uc2VI",
            "AEINCgtNZXNzYWdlVHlwZSI8ChJTdGFydFVwbG9hZFJlcXVlc3QSDgoGdGFz",
            "a0lkGAEgASgMEhYKDnJldmlzaW9uTnVtYmVyGAIgASgDIukBChNTdGFydFVw",
            "bG9hZFJlc3BvbnNlElIKBlJlc3VsdBgBIAEoCzJALkR1YWxvZ0RyaXZlLlN5",
            "bmMuUHJvdG9idWYuU3RhcnRVcGxvYWRSZXNwb25zZS5VcGxvYWRTdGFydFJl",
            "c3VsdEgAEkIKBUVycm9yGAIgASgLMjEuRHVhbG9nRHJpdmUuU3luYy5Qcm90",
            "b2J1Zi5TaGFyZWQuR3JwY0Vycm9yUmVzdWx0SAAaKwoRVXBsb2FkU3RhcnRS",
            "ZXN1bHQSFgoOVHJhbnNtaXNzaW9uSWQYASABKAxCDQoLTWVzc2FnZVR5cGUi",
            "gAIKE1JlcG9ydFN0YXR1c1JlcXVlc3QSSgoOVXBsb2FkQ29tcGxldGUYASAB",
            "KAsyMC5EdWFsb2dEcml2ZS5TeW5jLlByb3RvYnVmLlVwbG9hZENvbXBsZXRl",
            "UmVxdWVzdEgAEkYKDEZpbGVQcm9ncmVzcxgCIAEoCzIuLkR1YWxvZ0RyaXZl",
            "LlN5bmMuUHJvdG9idWYuRmlsZVByb2dyZXNzUmVxdWVzdEgAEkYKDEZpbGVD",
            "b21wbGV0ZRgDIAEoCzIuLkR1YWxvZ0RyaXZlLlN5bmMuUHJvdG9idWYuRmls",
            "ZUNvbXBsZXRlUmVxdWVzdEgAQg0KC01lc3NhZ2VUeXBlIm8KE0ZpbGVQcm9n",
            "cmVzc1JlcXVlc3QSDgoGVGFza0lkGAEgASgMEhYKDlRyYW5zbWlzc2lvbklk",
            "GAIgASgMEhcKD0Jsb2JTdG9yZUZpbGVJZBgDIAEoDBIXCg9Qcm9ncmVzc0lu",
            "Qnl0ZXMYBCABKAMihgEKE0ZpbGVDb21wbGV0ZVJlcXVlc3QSDgoGVGFza0lk",
            "GAEgASgMEhYKDlRyYW5zbWlzc2lvbklkGAIgASgMEhcKD0Jsb2JTdG9yZUZp",
            "bGVJZBgDIAEoDBIYChBCeXRlc1RyYW5zZmVycmVkGAQgASgDEhQKDFVuaXF1",
            "ZUZpbGVJZBgFIAEoDCI/ChVVcGxvYWRDb21wbGV0ZVJlcXVlc3QSDgoGVGFz",
            "a0lkGAEgASgMEhYKDlRyYW5zbWlzc2lvbklkGAIgASgMIsgCChRSZXBvcnRT",
            "dGF0dXNSZXNwb25zZRJCCgVFcnJvchgBIAEoCzIxLkR1YWxvZ0RyaXZlLlN5",
            "bmMuUHJvdG9idWYuU2hhcmVkLkdycGNFcnJvclJlc3VsdEgAEksKDlVwbG9h",
            "ZENvbXBsZXRlGAIgASgLMjEuRHVhbG9nRHJpdmUuU3luYy5Qcm90b2J1Zi5V",
            "cGxvYWRDb21wbGV0ZVJlc3BvbnNlSAASRwoMRmlsZVByb2dyZXNzGAMgASgL",
            "Mi8uRHVhbG9nRHJpdmUuU3luYy5Qcm90b2J1Zi5GaWxlUHJvZ3Jlc3NSZXNw",
            "b25zZUgAEkcKDEZpbGVDb21wbGV0ZRgEIAEoCzIvLkR1YWxvZ0RyaXZlLlN5",
            "bmMuUHJvdG9idWYuRmlsZUNvbXBsZXRlUmVzcG9uc2VIAEINCgtNZXNzYWdl",
            "VHlwZSKjAQoURmlsZVByb2dyZXNzUmVzcG9uc2USOAoFRW1wdHkYASABKAsy",
            "Jy5EdWFsb2dEcml2ZS5TeW5jLlByb3RvYnVmLlNoYXJlZC5FbXB0eUgAEkIK",
            "BUVycm9yGAIgASgLMjEuRHVhbG9nRHJpdmUuU3luYy5Qcm90b2J1Zi5TaGFy",
            "ZWQuR3JwY0Vycm9yUmVzdWx0SABCDQoLTWVzc2FnZVR5cGUi/gEKFEZpbGVD",
            "b21wbGV0ZVJlc3BvbnNlElQKBlJlc3VsdBgBIAEoCzJCLkR1YWxvZ0RyaXZl",
            "LlN5bmMuUHJvdG9idWYuRmlsZUNvbXBsZXRlUmVzcG9uc2UuRmlsZUNvbXBs",
            "ZXRlUmVzdWx0SAASQgoFRXJyb3IYAiABKAsyMS5EdWFsb2dEcml2ZS5TeW5j",
            "LlByb3RvYnVmLlNoYXJlZC5HcnBjRXJyb3JSZXN1bHRIABo9ChJGaWxlQ29t",
            "cGxldGVSZXN1bHQSFAoMVW5pcXVlRmlsZUlkGAEgASgMEhEKCVN1Y2NlZWRl",
            "ZBgCIAEoCEINCgtNZXNzYWdlVHlwZSLwAQoWVXBsb2FkQ29tcGxldGVSZXNw",
            "b25zZRJYCgZSZXN1bHQYASABKAsyRi5EdWFsb2dEcml2ZS5TeW5jLlByb3Rv",
            "YnVmLlVwbG9hZENvbXBsZXRlUmVzcG9uc2UuVXBsb2FkQ29tcGxldGVSZXN1",
            "bHRIABJCCgVFcnJvchgCIAEoCzIxLkR1YWxvZ0RyaXZlLlN5bmMuUHJvdG9i",
            "dWYuU2hhcmVkLkdycGNFcnJvclJlc3VsdEgAGikKFFVwbG9hZENvbXBsZXRl",
            "UmVzdWx0EhEKCVN1Y2NlZWRlZBgBIAEoCEINCgtNZXNzYWdlVHlwZWIGcHJv",
            "dG8z"));
      // The shared descriptor is passed as a dependency so that fields referring to shared types
      // can be resolved. Each GeneratedClrTypeInfo pairs a CLR type and its parser with the
      // property names in field order and the oneof names. Nested result types are listed under
      // their parent. The position of an entry in this list must match the message index that each
      // class uses in MessageTypes.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::LorriNo.Sync.Protobuf.Shared.SharedReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.WsStatusServiceRequest), global::LorriNo.Sync.Protobuf.WsStatusServiceRequest.Parser, new[]{ "StartUpload", "UploadComplete", "FileProgress", "FileComplete" }, new[]{ "MessageType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.WsStatusServiceResponse), global::LorriNo.Sync.Protobuf.WsStatusServiceResponse.Parser, new[]{ "StartUpload", "UploadComplete", "FileProgress", "FileComplete" }, new[]{ "MessageType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.StartUploadRequest), global::LorriNo.Sync.Protobuf.StartUploadRequest.Parser, new[]{ "TaskId", "RevisionNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.StartUploadResponse), global::LorriNo.Sync.Protobuf.StartUploadResponse.Parser, new[]{ "Result", "Error" }, new[]{ "MessageType" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.StartUploadResponse.Types.UploadStartResult), global::LorriNo.Sync.Protobuf.StartUploadResponse.Types.UploadStartResult.Parser, new[]{ "TransmissionId" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.ReportStatusRequest), global::LorriNo.Sync.Protobuf.ReportStatusRequest.Parser, new[]{ "UploadComplete", "FileProgress", "FileComplete" }, new[]{ "MessageType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.FileProgressRequest), global::LorriNo.Sync.Protobuf.FileProgressRequest.Parser, new[]{ "TaskId", "TransmissionId", "BlobStoreFileId", "ProgressInBytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.FileCompleteRequest), global::LorriNo.Sync.Protobuf.FileCompleteRequest.Parser, new[]{ "TaskId", "TransmissionId", "BlobStoreFileId", "BytesTransferred", "UniqueFileId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.UploadCompleteRequest), global::LorriNo.Sync.Protobuf.UploadCompleteRequest.Parser, new[]{ "TaskId", "TransmissionId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.ReportStatusResponse), global::LorriNo.Sync.Protobuf.ReportStatusResponse.Parser, new[]{ "Error", "UploadComplete", "FileProgress", "FileComplete" }, new[]{ "MessageType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.FileProgressResponse), global::LorriNo.Sync.Protobuf.FileProgressResponse.Parser, new[]{ "Empty", "Error" }, new[]{ "MessageType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.FileCompleteResponse), global::LorriNo.Sync.Protobuf.FileCompleteResponse.Parser, new[]{ "Result", "Error" }, new[]{ "MessageType" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.FileCompleteResponse.Types.FileCompleteResult), global::LorriNo.Sync.Protobuf.FileCompleteResponse.Types.FileCompleteResult.Parser, new[]{ "UniqueFileId", "Succeeded" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.UploadCompleteResponse), global::LorriNo.Sync.Protobuf.UploadCompleteResponse.Parser, new[]{ "Result", "Error" }, new[]{ "MessageType" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.UploadCompleteResponse.Types.UploadCompleteResult), global::LorriNo.Sync.Protobuf.UploadCompleteResponse.Types.UploadCompleteResult.Parser, new[]{ "Succeeded" }, null, null, null, null)})
          }));
    }
    #endregion

  }
#region Messages
/// <summary>
/// IBufferMessage supplies the span-based InternalWriteTo and InternalMergeFrom. WriteRawMessage
/// and ReadRawMessage dispatch to these, so the public stream methods stay thin wrappers.
/// </summary>
public sealed class WsStatusServiceRequest : pb::IMessage<WsStatusServiceRequest>
    , pb::IBufferMessage
{
  /// <summary>
  /// One parser is shared by every caller, and its factory creates a fresh empty instance for each
  /// parse, so parsed results never share state.
  /// </summary>
  private static readonly pb::MessageParser<WsStatusServiceRequest> _parser = new pb::MessageParser<WsStatusServiceRequest>(() => new WsStatusServiceRequest());
  /// <summary>
  /// Stays null until a tag that is not listed in the parser switch is read. It keeps those fields
  /// so that writing the message again reproduces them.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public static pb::MessageParser<WsStatusServiceRequest> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public static pbr::MessageDescriptor Descriptor {
    // Index 0 depends on this type being the first entry in the type list of the static
    // constructor. Reordering that list without changing this index would return another message's
    // descriptor.
    get { return global::LorriNo.Sync.Protobuf.SyncUploadStatusReflection.Descriptor.MessageTypes[0]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  /// <summary>
  /// A new instance has MessageTypeCase None and no unknown fields.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public WsStatusServiceRequest() {
  }

  /// <summary>
  /// Deep-copies only the active branch through its Clone, and the property setter records the
  /// matching case. A null argument throws NullReferenceException when MessageTypeCase is read.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public WsStatusServiceRequest(WsStatusServiceRequest other) : this() {
    switch (other.MessageTypeCase) {
      case MessageTypeOneofCase.StartUpload:
        StartUpload = other.StartUpload.Clone();
        break;
      case MessageTypeOneofCase.UploadComplete:
        UploadComplete = other.UploadComplete.Clone();
        break;
      case MessageTypeOneofCase.FileProgress:
        FileProgress = other.FileProgress.Clone();
        break;
      case MessageTypeOneofCase.FileComplete:
        FileComplete = other.FileComplete.Clone();
        break;
    }

    // Unknown fields are copied too, so a clone serializes to the same bytes as its source.
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public WsStatusServiceRequest Clone() {
    // Delegates to the copy constructor, so the clone does not share the active sub-message
    // instance with this one.
    return new WsStatusServiceRequest(this);
  }

  /// <summary>Field number for the "StartUpload" field.</summary>
  public const int StartUploadFieldNumber = 1;
  /// <summary>
  /// The getter returns null unless this branch is the active case. Assigning null clears the whole
  /// oneof: if FileProgress is active, setting StartUpload to null sets the case to None and drops
  /// FileProgress.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public global::LorriNo.Sync.Protobuf.StartUploadRequest StartUpload {
    get { return messageTypeCase_ == MessageTypeOneofCase.StartUpload ? (global::LorriNo.Sync.Protobuf.StartUploadRequest) messageType_ : null; }
    set {
      messageType_ = value;
      // A non-null value switches the case to this branch. Any previously set branch is lost
      // because all four branches share messageType_.
      messageTypeCase_ = value == null ? MessageTypeOneofCase.None : MessageTypeOneofCase.StartUpload;
    }
  }

  /// <summary>Field number for the "UploadComplete" field.</summary>
  public const int UploadCompleteFieldNumber = 2;
  /// <summary>
  /// Same pattern as StartUpload, for field 2. Assigning it replaces whichever branch was active.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public global::LorriNo.Sync.Protobuf.UploadCompleteRequest UploadComplete {
    get { return messageTypeCase_ == MessageTypeOneofCase.UploadComplete ? (global::LorriNo.Sync.Protobuf.UploadCompleteRequest) messageType_ : null; }
    set {
      messageType_ = value;
      messageTypeCase_ = value == null ? MessageTypeOneofCase.None : MessageTypeOneofCase.UploadComplete;
    }
  }

  /// <summary>Field number for the "FileProgress" field.</summary>
  public const int FileProgressFieldNumber = 3;
  /// <summary>
  /// Same pattern as StartUpload, for field 3.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public global::LorriNo.Sync.Protobuf.FileProgressRequest FileProgress {
    get { return messageTypeCase_ == MessageTypeOneofCase.FileProgress ? (global::LorriNo.Sync.Protobuf.FileProgressRequest) messageType_ : null; }
    set {
      messageType_ = value;
      messageTypeCase_ = value == null ? MessageTypeOneofCase.None : MessageTypeOneofCase.FileProgress;
    }
  }

  /// <summary>Field number for the "FileComplete" field.</summary>
  public const int FileCompleteFieldNumber = 4;
  /// <summary>
  /// Same pattern as StartUpload, for field 4.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public global::LorriNo.Sync.Protobuf.FileCompleteRequest FileComplete {
    get { return messageTypeCase_ == MessageTypeOneofCase.FileComplete ? (global::LorriNo.Sync.Protobuf.FileCompleteRequest) messageType_ : null; }
    set {
      messageType_ = value;
      messageTypeCase_ = value == null ? MessageTypeOneofCase.None : MessageTypeOneofCase.FileComplete;
    }
  }

  /// <summary>
  /// Single storage slot for all four branches. The casts in the getters are valid only because
  /// each setter updates messageTypeCase_ together with this field.
  /// </summary>
  private object messageType_;
  /// <summary>Enum of possible cases for the "MessageType" oneof.</summary>
  public enum MessageTypeOneofCase {
    /// <summary>
    /// None marks an empty oneof, and the values 1 to 4 equal the field numbers of their branches.
    /// </summary>
    None = 0,
    StartUpload = 1,
    UploadComplete = 2,
    FileProgress = 3,
    FileComplete = 4,
  }
  /// <summary>
  /// Starts as None, which makes every branch getter return null.
  /// </summary>
  private MessageTypeOneofCase messageTypeCase_ = MessageTypeOneofCase.None;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public MessageTypeOneofCase MessageTypeCase {
    get { return messageTypeCase_; }
  }

  /// <summary>
  /// Resets the case and the payload together, so no getter can cast a stale object.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearMessageType() {
    messageTypeCase_ = MessageTypeOneofCase.None;
    messageType_ = null;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public override bool Equals(object other) {
    // The as cast turns any other type into null, which the typed overload then rejects.
    return Equals(other as WsStatusServiceRequest);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool Equals(WsStatusServiceRequest other) {
    // A null argument is never equal, and the same reference is always equal, so the field checks
    // are skipped in both cases.
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // Inactive getters return null on both sides, and object.Equals(null, null) is true, so only
    // the active branch actually decides these comparisons.
    if (!object.Equals(StartUpload, other.StartUpload)) return false;
    if (!object.Equals(UploadComplete, other.UploadComplete)) return false;
    if (!object.Equals(FileProgress, other.FileProgress)) return false;
    if (!object.Equals(FileComplete, other.FileComplete)) return false;
    if (MessageTypeCase != other.MessageTypeCase) return false;
    // Unknown fields are part of equality, so two messages with the same known content but
    // different unrecognized fields differ.
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public override int GetHashCode() {
    // Starts at 1 and XORs in only the active branch's hash and the case number. For example, with
    // FileProgress active the result is 1 ^ FileProgress.GetHashCode() ^ 3.
    int hash = 1;
    if (messageTypeCase_ == MessageTypeOneofCase.StartUpload) hash ^= StartUpload.GetHashCode();
    if (messageTypeCase_ == MessageTypeOneofCase.UploadComplete) hash ^= UploadComplete.GetHashCode();
    if (messageTypeCase_ == MessageTypeOneofCase.FileProgress) hash ^= FileProgress.GetHashCode();
    if (messageTypeCase_ == MessageTypeOneofCase.FileComplete) hash ^= FileComplete.GetHashCode();
    hash ^= (int) messageTypeCase_;
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public override string ToString() {
    // Produces a diagnostic JSON form of the message, not bytes meant for parsing.
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void WriteTo(pb::CodedOutputStream output) {
    // Hands off to WriteRawMessage, which calls InternalWriteTo below with a write context.
    output.WriteRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    // Each tag is (field number << 3) | 2, since 2 is the length-delimited wire type: field 1
    // gives 10, field 2 gives 18, field 3 gives 26, field 4 gives 34. WriteMessage then writes the
    // length prefix and the body.
    if (messageTypeCase_ == MessageTypeOneofCase.StartUpload) {
      output.WriteRawTag(10);
      output.WriteMessage(StartUpload);
    }
    if (messageTypeCase_ == MessageTypeOneofCase.UploadComplete) {
      output.WriteRawTag(18);
      output.WriteMessage(UploadComplete);
    }
    if (messageTypeCase_ == MessageTypeOneofCase.FileProgress) {
      output.WriteRawTag(26);
      output.WriteMessage(FileProgress);
    }
    if (messageTypeCase_ == MessageTypeOneofCase.FileComplete) {
      output.WriteRawTag(34);
      output.WriteMessage(FileComplete);
    }
    // Unknown fields are written after the known branch, in the order they were read.
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int CalculateSize() {
    // Must agree byte for byte with InternalWriteTo, because the size is used for length prefixes
    // when this message is nested in another.
    int size = 0;
    if (messageTypeCase_ == MessageTypeOneofCase.StartUpload) {
      // The leading 1 is the one-byte tag, since every tag here is below 128. ComputeMessageSize
      // adds the length prefix, so a 20-byte StartUpload counts 1 + 1 + 20 = 22.
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(StartUpload);
    }
    if (messageTypeCase_ == MessageTypeOneofCase.UploadComplete) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(UploadComplete);
    }
    if (messageTypeCase_ == MessageTypeOneofCase.FileProgress) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(FileProgress);
    }
    if (messageTypeCase_ == MessageTypeOneofCase.FileComplete) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(FileComplete);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void MergeFrom(WsStatusServiceRequest other) {
    // Merging from null is a no-op and not an error.
    if (other == null) {
      return;
    }
    // If this message already holds the same branch, the incoming fields are merged into that
    // instance. If a different branch is active, the getter returns null, so a new instance
    // replaces it. For example, merging a FileComplete into a message holding FileProgress leaves
    // only FileComplete.
    switch (other.MessageTypeCase) {
      case MessageTypeOneofCase.StartUpload:
        if (StartUpload == null) {
          StartUpload = new global::LorriNo.Sync.Protobuf.StartUploadRequest();
        }
        StartUpload.MergeFrom(other.StartUpload);
        break;
      case MessageTypeOneofCase.UploadComplete:
        if (UploadComplete == null) {
          UploadComplete = new global::LorriNo.Sync.Protobuf.UploadCompleteRequest();
        }
        UploadComplete.MergeFrom(other.UploadComplete);
        break;
      case MessageTypeOneofCase.FileProgress:
        if (FileProgress == null) {
          FileProgress = new global::LorriNo.Sync.Protobuf.FileProgressRequest();
        }
        FileProgress.MergeFrom(other.FileProgress);
        break;
      case MessageTypeOneofCase.FileComplete:
        if (FileComplete == null) {
          FileComplete = new global::LorriNo.Sync.Protobuf.FileCompleteRequest();
        }
        FileComplete.MergeFrom(other.FileComplete);
        break;
    }

    // Unknown fields from both sides are combined rather than replaced.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void MergeFrom(pb::CodedInputStream input) {
    // Hands off to ReadRawMessage, which runs InternalMergeFrom with a parse context.
    input.ReadRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    // ReadTag returns 0 at the end of the input or of the current length limit, which ends the
    // loop.
    while ((tag = input.ReadTag()) != 0) {
    switch(tag) {
        default:
          // Any tag not listed below is kept in _unknownFields. This includes a known field number
          // arriving with a different wire type, because the match is on the full tag.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        case 10: {
          // A fresh builder is seeded with the current value only when this branch is active. A
          // repeated occurrence of the same field therefore merges into it, while a different
          // branch read later replaces it.
          global::LorriNo.Sync.Protobuf.StartUploadRequest subBuilder = new global::LorriNo.Sync.Protobuf.StartUploadRequest();
          if (messageTypeCase_ == MessageTypeOneofCase.StartUpload) {
            subBuilder.MergeFrom(StartUpload);
          }
          input.ReadMessage(subBuilder);
          // Assigning through the setter switches the case. If several branches appear in the
          // input, the last one read wins.
          StartUpload = subBuilder;
          break;
        }
        case 18: {
          global::LorriNo.Sync.Protobuf.UploadCompleteRequest subBuilder = new global::LorriNo.Sync.Protobuf.UploadCompleteRequest();
          if (messageTypeCase_ == MessageTypeOneofCase.UploadComplete) {
            subBuilder.MergeFrom(UploadComplete);
          }
          input.ReadMessage(subBuilder);
          // Same merge-then-assign step as for StartUpload, for field 2.
          UploadComplete = subBuilder;
          break;
        }
        case 26: {
          global::LorriNo.Sync.Protobuf.FileProgressRequest subBuilder = new global::LorriNo.Sync.Protobuf.FileProgressRequest();
          if (messageTypeCase_ == MessageTypeOneofCase.FileProgress) {
            subBuilder.MergeFrom(FileProgress);
          }
          input.ReadMessage(subBuilder);
          // Same merge-then-assign step, for field 3.
          FileProgress = subBuilder;
          break;
        }
        case 34: {
          global::LorriNo.Sync.Protobuf.FileCompleteRequest subBuilder = new global::LorriNo.Sync.Protobuf.FileCompleteRequest();
          if (messageTypeCase_ == MessageTypeOneofCase.FileComplete) {
            subBuilder.MergeFrom(FileComplete);
          }
          input.ReadMessage(subBuilder);
          // Same merge-then-assign step, for field 4.
          FileComplete = subBuilder;
          break;
        }
      }
    }
  }

}

#endregion

}

#endregion Designer generated code
