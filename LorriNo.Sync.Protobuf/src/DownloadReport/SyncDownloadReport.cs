/*
 * Defines three message types with a hand-written-style protobuf binding: a request holding a
 * byte-string id, two 64-bit integers and a list of error entries; a response holding at most one
 * of two sub-messages; and an error entry with repeated path segments, a name, a folder flag, an
 * enum and a description. A static holder decodes an embedded file descriptor once and links it to
 * the shared descriptor, and each message class looks up its own descriptor in it by position.
 * Serialization writes only non-default fields in ascending field-number order, followed by any
 * preserved unknown fields. CalculateSize uses the same conditions so the size matches the bytes
 * written. Parsing loops over tags until the input ends, and unrecognized tags go to the
 * unknown-field set so they survive a round trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace LorriNo.Sync.Protobuf.DownloadReport {
  /// <summary>Holder for reflection information generated from sync_download_report.proto</summary>
  public static class SyncDownloadReportReflection {

    #region Descriptor
    /// <summary>File descriptor for sync_download_report.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only by the static constructor, so it is ready before any message's Descriptor
    /// property can read it.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once, on first use of this class, and builds the descriptor that all three message
    /// classes index into.
    /// </summary>
    static SyncDownloadReportReflection() {
      // Serialized descriptor bytes; they must stay consistent with the type and property lists
      // passed below, or descriptor lookup by position and name breaks.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChpzeW5jX2Rvd25sb2FkX3JlcG9ydC5wcm90bxIoRHVhbG9nRHJpdmUuU3lu",
            "Yy5Qcm90b2J1Zi5Eb3dubG9hZFJlcG9ydBoMc2hhcmVkLnByb3RvIpMBCg1S",
            "ZXBvcnRSZXF1ZXN0Eg4KBlRhc2tJZBgBIAEoDBIQCghSZXZpc2lvbhgCIAEo",
            "AxIVCg1DbGllbnRUaW1lVXRjGAMgASgDEkkKBkVycm9ycxgEIAMoCzI5LkR1",
            "YWxvZ0RyaXZlLlN5bmMuUHJvdG9idWYuRG93bmxvYWRSZXBvcnQuRXJyb3JE",
            "ZXRhaWxzRHRvIp0BCg5SZXBvcnRSZXNwb25zZRI4CgVFbXB0eRgBIAEoCzIn",
            "LkR1YWxvZ0RyaXZlLlN5bmMuUHJvdG9idWYuU2hhcmVkLkVtcHR5SAASQgoF",
            "RXJyb3IYAiABKAsyMS5EdWFsb2dEcml2ZS5TeW5jLlByb3RvYnVmLlNoYXJl",
            "ZC5HcnBjRXJyb3JSZXN1bHRIAEINCgtNZXNzYWdlVHlwZSKfAQoPRXJyb3JE",
            "ZXRhaWxzRHRvEhIKClBhcmVudFBhdGgYASADKAkSDAoETmFtZRgCIAEoCRIQ",
            "CghJc0ZvbGRlchgDIAEoCBJDCgpDSGFuZ2VUeXBlGAQgASgOMi8uRHVhbG9n",
            "RHJpdmUuU3luYy5Qcm90b2J1Zi5TaGFyZWQuQ2hhbmdlVHlwZUR0bxITCgtE",
            "ZXNjcmlwdGlvbhgFIAEoCWIGcHJvdG8z"));
      // The shared file descriptor is passed as a dependency because these messages refer to types
      // from it. The order of the three type entries fixes the MessageTypes indices 0, 1 and 2
      // used by each class's Descriptor property. The string arrays bind descriptor fields to CLR
      // property names exactly as spelled, including "CHangeType", and the oneof name
      // "MessageType" to MessageTypeCase.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::LorriNo.Sync.Protobuf.Shared.SharedReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadReport.ReportRequest), global::LorriNo.Sync.Protobuf.DownloadReport.ReportRequest.Parser, new[]{ "TaskId", "Revision", "ClientTimeUtc", "Errors" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadReport.ReportResponse), global::LorriNo.Sync.Protobuf.DownloadReport.ReportResponse.Parser, new[]{ "Empty", "Error" }, new[]{ "MessageType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Sync.Protobuf.DownloadReport.ErrorDetailsDto), global::LorriNo.Sync.Protobuf.DownloadReport.ErrorDetailsDto.Parser, new[]{ "ParentPath", "Name", "IsFolder", "CHangeType", "Description" }, null, null, null, null)
          }));
    }
    #endregion

  }
  #region Messages
  /// <summary>
  /// Request message; instances are mutable and each field defaults to its zero value, which is
  /// never written to the wire.
  /// </summary>
  public sealed class ReportRequest : pb::IMessage<ReportRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory creates a fresh empty instance for every parse.
    /// </summary>
    private static readonly pb::MessageParser<ReportRequest> _parser = new pb::MessageParser<ReportRequest>(() => new ReportRequest());
    /// <summary>
    /// Stays null until an unknown tag is read or merged, so the common case allocates nothing.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "TaskId" field.</summary>
    public const int TaskIdFieldNumber = 1;
    /// <summary>
    /// Starts as the empty ByteString, never null, so Length checks below are always safe.
    /// </summary>
    private pb::ByteString taskId_ = pb::ByteString.Empty;

    /// <summary>Field number for the "Revision" field.</summary>
    public const int RevisionFieldNumber = 2;
    private long revision_;

    /// <summary>Field number for the "ClientTimeUtc" field.</summary>
    public const int ClientTimeUtcFieldNumber = 3;
    private long clientTimeUtc_;

    /// <summary>Field number for the "Errors" field.</summary>
    public const int ErrorsFieldNumber = 4;
    /// <summary>
    /// Tag 34 is field 4 shifted left three bits (32) plus wire type 2 (length-delimited), so each
    /// entry is written as its own tagged, length-prefixed sub-message.
    /// </summary>
    private static readonly pb::FieldCodec<global::LorriNo.Sync.Protobuf.DownloadReport.ErrorDetailsDto> _repeated_errors_codec
        = pb::FieldCodec.ForMessage(34, global::LorriNo.Sync.Protobuf.DownloadReport.ErrorDetailsDto.Parser);
    /// <summary>
    /// Readonly with no public setter: callers change the contents of Errors in place rather than
    /// replacing the list.
    /// </summary>
    private readonly pbc::RepeatedField<global::LorriNo.Sync.Protobuf.DownloadReport.ErrorDetailsDto> errors_ = new pbc::RepeatedField<global::LorriNo.Sync.Protobuf.DownloadReport.ErrorDetailsDto>();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<ReportRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // Index 0 matches the first type entry registered in the static constructor.
      get { return global::LorriNo.Sync.Protobuf.DownloadReport.SyncDownloadReportReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ReportRequest() {
    }

    /// <summary>
    /// Copy constructor used by Clone. ByteString and long values are immutable and can be shared,
    /// but the list and unknown fields are cloned so later changes to one instance's list don't
    /// appear in the other.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ReportRequest(ReportRequest other) : this() {
      taskId_ = other.taskId_;
      revision_ = other.revision_;
      clientTimeUtc_ = other.clientTimeUtc_;
      errors_ = other.errors_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ReportRequest Clone() {
      return new ReportRequest(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public pb::ByteString TaskId {
      get { return taskId_; }
      set {
        // Null is rejected by CheckNotNull with an exception; to clear the field, assign
        // ByteString.Empty.
        taskId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public long Revision {
      get { return revision_; }
      set {
        revision_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public long ClientTimeUtc {
      get { return clientTimeUtc_; }
      set {
        clientTimeUtc_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public pbc::RepeatedField<global::LorriNo.Sync.Protobuf.DownloadReport.ErrorDetailsDto> Errors {
      get { return errors_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as ReportRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(ReportRequest other) {
      // Null is never equal; same reference short-circuits to true.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (TaskId != other.TaskId) return false;
      if (Revision != other.Revision) return false;
      if (ClientTimeUtc != other.ClientTimeUtc) return false;
      // List equality compares element by element in order, so the same errors in a different
      // order make the messages unequal.
      if(!errors_.Equals(other.errors_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      // Fields at their default are skipped, which keeps the hash consistent with Equals because
      // equal messages share the same defaults.
      int hash = 1;
      if (TaskId.Length != 0) hash ^= TaskId.GetHashCode();
      if (Revision != 0L) hash ^= Revision.GetHashCode();
      if (ClientTimeUtc != 0L) hash ^= ClientTimeUtc.GetHashCode();
      hash ^= errors_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    /// <summary>
    /// Fields go out in field-number order and only when non-default, so a fresh instance writes
    /// zero bytes apart from any unknown fields.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (TaskId.Length != 0) {
        // Tag 10 is field 1 with wire type 2; WriteBytes then adds the length prefix and the raw
        // bytes.
        output.WriteRawTag(10);
        output.WriteBytes(TaskId);
      }
      if (Revision != 0L) {
        // Tag 16 is field 2 with wire type 0 (varint).
        output.WriteRawTag(16);
        output.WriteInt64(Revision);
      }
      if (ClientTimeUtc != 0L) {
        output.WriteRawTag(24);
        output.WriteInt64(ClientTimeUtc);
      }
      // Writes nothing when the list is empty; otherwise one tag-34 record per entry.
      errors_.WriteTo(ref output, _repeated_errors_codec);
      if (_unknownFields != null) {
        // Unknown fields are written last, after the known fields, so data from a sender that
        // knows more fields is passed on unchanged.
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// Must mirror InternalWriteTo exactly. For example, a 16-byte TaskId costs 1 tag byte, 1
    /// length byte and 16 data bytes, which is 18.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      if (TaskId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(TaskId);
      }
      if (Revision != 0L) {
        // Varint length grows with magnitude: Revision 300 takes 2 bytes plus the tag, which is 3;
        // any negative value takes 10 bytes plus the tag.
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Revision);
      }
      if (ClientTimeUtc != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(ClientTimeUtc);
      }
      size += errors_.CalculateSize(_repeated_errors_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Merge rules: a null source does nothing; scalars from the source overwrite only when
    /// non-default, so a merge can't reset a value to zero or empty; list entries are appended.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(ReportRequest other) {
      if (other == null) {
        return;
      }
      if (other.TaskId.Length != 0) {
        TaskId = other.TaskId;
      }
      if (other.Revision != 0L) {
        Revision = other.Revision;
      }
      if (other.ClientTimeUtc != 0L) {
        ClientTimeUtc = other.ClientTimeUtc;
      }
      // Appends rather than replaces, so merging a message into itself doubles its Errors list.
      errors_.Add(other.errors_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    /// <summary>
    /// Reads tags until ReadTag returns 0 at end of input; a scalar tag seen twice keeps the last
    /// value.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Any tag not matched below, including a known field number sent with a different wire
            // type, is kept in the unknown-field set instead of being dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            TaskId = input.ReadBytes();
            break;
          }
          case 16: {
            Revision = input.ReadInt64();
            break;
          }
          case 24: {
            ClientTimeUtc = input.ReadInt64();
            break;
          }
          case 34: {
            // Each tag-34 record adds one parsed entry; entries accumulate across repeated
            // records.
            errors_.AddEntriesFrom(ref input, _repeated_errors_codec);
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Response message whose two fields share one slot: setting one replaces the other, and
  /// MessageTypeCase tells which one, if any, is present.
  /// </summary>
  public sealed class ReportResponse : pb::IMessage<ReportResponse>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<ReportResponse> _parser = new pb::MessageParser<ReportResponse>(() => new ReportResponse());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<ReportResponse> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // Index 1 in the descriptor's message list, matching registration order.
      get { return global::LorriNo.Sync.Protobuf.DownloadReport.SyncDownloadReportReflection.Descriptor.MessageTypes[1]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ReportResponse() {
    }

    /// <summary>
    /// Only the active case is cloned; with case None nothing is copied and the new instance stays
    /// empty.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ReportResponse(ReportResponse other) : this() {
      switch (other.MessageTypeCase) {
        case MessageTypeOneofCase.Empty:
          Empty = other.Empty.Clone();
          break;
        case MessageTypeOneofCase.Error:
          Error = other.Error.Clone();
          break;
      }

      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ReportResponse Clone() {
      return new ReportResponse(this);
    }

    /// <summary>Field number for the "Empty" field.</summary>
    public const int EmptyFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public global::LorriNo.Sync.Protobuf.Shared.Empty Empty {
      // Returns null whenever the other case or no case is active, even though the shared slot may
      // hold an object.
      get { return messageTypeCase_ == MessageTypeOneofCase.Empty ? (global::LorriNo.Sync.Protobuf.Shared.Empty) messageType_ : null; }
      set {
        messageType_ = value;
        // Assigning null clears the whole oneof to None, not just this member.
        messageTypeCase_ = value == null ? MessageTypeOneofCase.None : MessageTypeOneofCase.Empty;
      }
    }

    /// <summary>Field number for the "Error" field.</summary>
    public const int ErrorFieldNumber = 2;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public global::LorriNo.Sync.Protobuf.Shared.GrpcErrorResult Error {
      get { return messageTypeCase_ == MessageTypeOneofCase.Error ? (global::LorriNo.Sync.Protobuf.Shared.GrpcErrorResult) messageType_ : null; }
      set {
        messageType_ = value;
        messageTypeCase_ = value == null ? MessageTypeOneofCase.None : MessageTypeOneofCase.Error;
      }
    }

    /// <summary>
    /// Single storage slot for whichever case is active; its runtime type is tied to
    /// messageTypeCase_ and both must change together.
    /// </summary>
    private object messageType_;
    /// <summary>Enum of possible cases for the "MessageType" oneof.</summary>
    public enum MessageTypeOneofCase {
      None = 0,
      Empty = 1,
      Error = 2,
    }
    private MessageTypeOneofCase messageTypeCase_ = MessageTypeOneofCase.None;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public MessageTypeOneofCase MessageTypeCase {
      get { return messageTypeCase_; }
    }

    /// <summary>
    /// Resets the case and drops the stored object so neither getter returns a value.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void ClearMessageType() {
      messageTypeCase_ = MessageTypeOneofCase.None;
      messageType_ = null;
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as ReportResponse);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(ReportResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The getters return null for inactive cases, so these two checks plus the case check
      // together require the same active case with equal content.
      if (!object.Equals(Empty, other.Empty)) return false;
      if (!object.Equals(Error, other.Error)) return false;
      if (MessageTypeCase != other.MessageTypeCase) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      int hash = 1;
      // Only the active case contributes; the case number is always mixed in so None and an active
      // case with an equal-hashing value are less likely to collide.
      if (messageTypeCase_ == MessageTypeOneofCase.Empty) hash ^= Empty.GetHashCode();
      if (messageTypeCase_ == MessageTypeOneofCase.Error) hash ^= Error.GetHashCode();
      hash ^= (int) messageTypeCase_;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Writes at most one field, tag 10 or 18 (fields 1 and 2, length-delimited). A sub-message
      // that serializes to zero bytes still costs a tag byte and a zero length byte, which keeps
      // the chosen case visible on the wire.
      if (messageTypeCase_ == MessageTypeOneofCase.Empty) {
        output.WriteRawTag(10);
        output.WriteMessage(Empty);
      }
      if (messageTypeCase_ == MessageTypeOneofCase.Error) {
        output.WriteRawTag(18);
        output.WriteMessage(Error);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      // Same branches as InternalWriteTo: 1 tag byte plus the length-prefixed size of the active
      // sub-message.
      if (messageTypeCase_ == MessageTypeOneofCase.Empty) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Empty);
      }
      if (messageTypeCase_ == MessageTypeOneofCase.Error) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Error);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// When both sides have the same case, the source's sub-message is merged into the existing
    /// one; when the cases differ, the getter returns null, so a new instance replaces the old
    /// case.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(ReportResponse other) {
      if (other == null) {
        return;
      }
      switch (other.MessageTypeCase) {
        case MessageTypeOneofCase.Empty:
          // Null here means this case was not active, so a new instance takes over the slot and
          // switches the case.
          if (Empty == null) {
            Empty = new global::LorriNo.Sync.Protobuf.Shared.Empty();
          }
          Empty.MergeFrom(other.Empty);
          break;
        case MessageTypeOneofCase.Error:
          if (Error == null) {
            Error = new global::LorriNo.Sync.Protobuf.Shared.GrpcErrorResult();
          }
          Error.MergeFrom(other.Error);
          break;
      }

      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    /// <summary>
    /// Sub-messages are parsed into a fresh builder and assigned, which also switches the case.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            global::LorriNo.Sync.Protobuf.Shared.Empty subBuilder = new global::LorriNo.Sync.Protobuf.Shared.Empty();
            // If the same case was already active, its content is merged first, so repeated
            // occurrences of field 1 combine instead of the last one winning outright.
            if (messageTypeCase_ == MessageTypeOneofCase.Empty) {
              subBuilder.MergeFrom(Empty);
            }
            input.ReadMessage(subBuilder);
            Empty = subBuilder;
            break;
          }
          case 18: {
            global::LorriNo.Sync.Protobuf.Shared.GrpcErrorResult subBuilder = new global::LorriNo.Sync.Protobuf.Shared.GrpcErrorResult();
            if (messageTypeCase_ == MessageTypeOneofCase.Error) {
              subBuilder.MergeFrom(Error);
            }
            input.ReadMessage(subBuilder);
            Error = subBuilder;
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Error entry message; every scalar field is omitted from the wire at its default, and the path
  /// is a list of strings.
  /// </summary>
  public sealed class ErrorDetailsDto : pb::IMessage<ErrorDetailsDto>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<ErrorDetailsDto> _parser = new pb::MessageParser<ErrorDetailsDto>(() => new ErrorDetailsDto());
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "ParentPath" field.</summary>
    public const int ParentPathFieldNumber = 1;
    /// <summary>
    /// Tag 10 is field 1, length-delimited; each path element becomes its own tagged string record.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_parentPath_codec
        = pb::FieldCodec.ForString(10);
    private readonly pbc::RepeatedField<string> parentPath_ = new pbc::RepeatedField<string>();

    /// <summary>Field number for the "Name" field.</summary>
    public const int NameFieldNumber = 2;
    private string name_ = "";

    /// <summary>Field number for the "IsFolder" field.</summary>
    public const int IsFolderFieldNumber = 3;
    private bool isFolder_;

    /// <summary>Field number for the "CHangeType" field.</summary>
    public const int CHangeTypeFieldNumber = 4;
    /// <summary>
    /// CreateFile is the initial value and is treated as the default everywhere below: it is never
    /// written, hashed or merged over another value.
    /// </summary>
    private global::LorriNo.Sync.Protobuf.Shared.ChangeTypeDto cHangeType_ = global::LorriNo.Sync.Protobuf.Shared.ChangeTypeDto.CreateFile;

    /// <summary>Field number for the "Description" field.</summary>
    public const int DescriptionFieldNumber = 5;
    private string description_ = "";

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pb::MessageParser<ErrorDetailsDto> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static pbr::MessageDescriptor Descriptor {
      // Index 2 in the descriptor's message list.
      get { return global::LorriNo.Sync.Protobuf.DownloadReport.SyncDownloadReportReflection.Descriptor.MessageTypes[2]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ErrorDetailsDto() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ErrorDetailsDto(ErrorDetailsDto other) : this() {
      // The path list is cloned so adding segments to the copy leaves the source unchanged;
      // strings and value fields are shared as they are.
      parentPath_ = other.parentPath_.Clone();
      name_ = other.name_;
      isFolder_ = other.isFolder_;
      cHangeType_ = other.cHangeType_;
      description_ = other.description_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ErrorDetailsDto Clone() {
      return new ErrorDetailsDto(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public pbc::RepeatedField<string> ParentPath {
      get { return parentPath_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string Name {
      get { return name_; }
      set {
        // Null is rejected; use the empty string, which is also the value that is omitted when
        // writing.
        name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool IsFolder {
      get { return isFolder_; }
      set {
        isFolder_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public global::LorriNo.Sync.Protobuf.Shared.ChangeTypeDto CHangeType {
      get { return cHangeType_; }
      set {
        cHangeType_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string Description {
      get { return description_; }
      set {
        description_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override bool Equals(object other) {
      return Equals(other as ErrorDetailsDto);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool Equals(ErrorDetailsDto other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Path comparison is ordered, so the same segments in another order are unequal.
      if(!parentPath_.Equals(other.parentPath_)) return false;
      if (Name != other.Name) return false;
      if (IsFolder != other.IsFolder) return false;
      if (CHangeType != other.CHangeType) return false;
      if (Description != other.Description) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override int GetHashCode() {
      int hash = 1;
      hash ^= parentPath_.GetHashCode();
      if (Name.Length != 0) hash ^= Name.GetHashCode();
      if (IsFolder != false) hash ^= IsFolder.GetHashCode();
      // Skipped at CreateFile so an unset enum and an explicit CreateFile hash the same, matching
      // Equals.
      if (CHangeType != global::LorriNo.Sync.Protobuf.Shared.ChangeTypeDto.CreateFile) hash ^= CHangeType.GetHashCode();
      if (Description.Length != 0) hash ^= Description.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // The path list comes first because it is field 1; an empty list writes nothing.
      parentPath_.WriteTo(ref output, _repeated_parentPath_codec);
      if (Name.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Name);
      }
      if (IsFolder != false) {
        output.WriteRawTag(24);
        output.WriteBool(IsFolder);
      }
      // Tag 32 is field 4 as a varint; the enum is written as its integer value.
      if (CHangeType != global::LorriNo.Sync.Protobuf.Shared.ChangeTypeDto.CreateFile) {
        output.WriteRawTag(32);
        output.WriteEnum((int) CHangeType);
      }
      if (Description.Length != 0) {
        // Tag 42 is field 5 shifted left three bits (40) plus wire type 2.
        output.WriteRawTag(42);
        output.WriteString(Description);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CalculateSize() {
      int size = 0;
      size += parentPath_.CalculateSize(_repeated_parentPath_codec);
      if (Name.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
      }
      if (IsFolder != false) {
        // A true bool costs a tag byte plus a one-byte varint, which is 2 bytes.
        size += 1 + 1;
      }
      if (CHangeType != global::LorriNo.Sync.Protobuf.Shared.ChangeTypeDto.CreateFile) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) CHangeType);
      }
      if (Description.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Description);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(ErrorDetailsDto other) {
      if (other == null) {
        return;
      }
      // Path segments are appended, so merging two entries concatenates their paths.
      parentPath_.Add(other.parentPath_);
      if (other.Name.Length != 0) {
        Name = other.Name;
      }
      if (other.IsFolder != false) {
        IsFolder = other.IsFolder;
      }
      // A source at CreateFile never overwrites, so merging can't set this field back to
      // CreateFile.
      if (other.CHangeType != global::LorriNo.Sync.Protobuf.Shared.ChangeTypeDto.CreateFile) {
        CHangeType = other.CHangeType;
      }
      if (other.Description.Length != 0) {
        Description = other.Description;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Each tag-10 record appends one segment in wire order, which rebuilds the path in the
            // order it was written.
            parentPath_.AddEntriesFrom(ref input, _repeated_parentPath_codec);
            break;
          }
          case 18: {
            Name = input.ReadString();
            break;
          }
          case 24: {
            IsFolder = input.ReadBool();
            break;
          }
          case 32: {
            // The integer read is cast straight to the enum, so a number with no named member is
            // kept as that number rather than rejected.
            CHangeType = (global::LorriNo.Sync.Protobuf.Shared.ChangeTypeDto) input.ReadEnum();
            break;
          }
          case 42: {
            Description = input.ReadString();
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
