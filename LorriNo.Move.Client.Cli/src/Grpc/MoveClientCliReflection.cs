#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace LorriNo.Move.Client.Grpc {
  /// <summary>Holder for reflection information generated from Grpc/move_client_cli.proto</summary>
  public static partial class MoveClientCliReflection {
    #region Descriptor
    /// <summary>File descriptor for Grpc/move_client_cli.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // By the time this getter runs, the static constructor has already finished, so it returns
      // the built descriptor; if building it failed, the access throws TypeInitializationException
      // instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Written only once, by the static constructor below; nothing else in this class assigns it,
    /// so it does not change after type initialization.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this once and thread-safely before any static member is used. The two steps
    /// must stay in order: the base64 text is decoded into bytes first, and only then parsed into a
    /// descriptor that the property can hand out.
    /// </summary>
    static MoveClientCliReflection() {
      // The chunks are joined into one base64 string holding a serialized descriptor; splitting it
      // into pieces only keeps lines short. Changing any chunk makes Convert throw FormatException
      // or leaves bytes that the parse step below rejects, and either error surfaces as a
      // TypeInitializationException on first use of the class.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChVtb3ZlX2NsaWVudF9jbGkucHJvdG8SA2NsaSIPCg1TdGF0dXNSZXF1ZXN0",
            "ItkBCg5TdGF0dXNSZXNwb25zZRIPCgd2ZXJzaW9uGAEgASgJEhYKDmF1dGhf",
            "YXZhaWxhYmxlGAIgASgIEhYKDnNvdXJjZV9jb25maWdzGAMgASgFEhsKE2Rl",
            "c3RpbmF0aW9uX2NvbmZpZ3MYBCABKAUSHAoUcGFja2FnZXNfaW5fcHJvZ3Jl",
            "c3MYBSABKAUSGQoRcGFja2FnZXNfZmluaXNoZWQYBiABKAUSHAoUcGFja2Fn",
            "ZXNfd2l0aF9lcnJvcnMYByABKAUSEgoKY2xpZW50X3VybBgIIAEoCSIuChJM",
            "aXN0Q29uZmlnc1JlcXVlc3QSGAoQaW5jbHVkZV9kaXNhYmxlZBgBIAEoCCI3",
            "ChNMaXN0Q29uZmlnc1Jlc3BvbnNlEiAKB2NvbmZpZ3MYASADKAsyDy5jbGku",
            "TW92ZUNvbmZpZyJ9CgpNb3ZlQ29uZmlnEgwKBGd1aWQYASABKAkSDAoEbmFt",
            "ZRgCIAEoCRIQCghsb2NhdGlvbhgDIAEoCRIRCglpc19zb3VyY2UYBCABKAgS",
            "EAoIZGlzYWJsZWQYBSABKAgSHAoUc291cmNlX2xvY2F0aW9uX3R5cGUYBiAB",
            "KAkiFgoUUmVsb2FkQ29uZmlnc1JlcXVlc3QiOQoVUmVsb2FkQ29uZmlnc1Jl",
            "c3BvbnNlEg8KB3N1Y2Nlc3MYASABKAgSDwoHbWVzc2FnZRgCIAEoCSI4ChNM",
            "aXN0UGFja2FnZXNSZXF1ZXN0EhQKDHN0YXRlX2ZpbHRlchgBIAEoCRILCgNt",
            "YXgYAiABKAUiNgoUTGlzdFBhY2thZ2VzUmVzcG9uc2USHgoIcGFja2FnZXMY",
            "ASADKAsyDC5jbGkuUGFja2FnZSLVAQoHUGFja2FnZRIMCgRndWlkGAEgASgJ",
            "EhcKD2R1YWxvZ19kcml2ZV9pZBgCIAEoCRIVCg10aW1lc3RhbXBfdXRjGAMg",
            "ASgJEiMKG2ZpbmlzaGVkX3VwbG9hZGluZ19tZXRhZGF0YRgEIAEoCBIcChRm",
            "aW5pc2hlZF9kb3dubG9hZGluZxgFIAEoCBISCgpmaWxlX2NvdW50GAYgASgF",
            "EhgKEGVycm9yX2ZpbGVfY291bnQYByABKAUSGwoTYWNrbm93bGVkZ2VkX3N0",
            "YXR1cxgIIAEoCSItChVDYW5jZWxUcmFuc2ZlclJlcXVlc3QSFAoMcGFja2Fn",
            "ZV9ndWlkGAEgASgJIjwKFkNhbmNlbFRyYW5zZmVyUmVzcG9uc2USEQoJY2Fu",
            "Y2VsbGVkGAEgASgIEg8KB21lc3NhZ2UYAiABKAkiIAoRTGlzdEVycm9yc1Jl",
            "cXVlc3QSCwoDbWF4GAEgASgFImMKEkxpc3RFcnJvcnNSZXNwb25zZRIjCgt0",
            "YXNrX2Vycm9ycxgBIAMoCzIOLmNsaS5UYXNrRXJyb3ISKAoLZXJyb3JfZmls",
            "ZXMYAiADKAsyEy5jbGkuRXJyb3JGaWxlRW50cnkicAoJVGFza0Vycm9yEhEK",
            "CWNvbmZpZ19pZBgBIAEoCRISCgplcnJvcl9jb2RlGAIgASgJEhIKCmVycm9y",
            "X3RleHQYAyABKAkSEQoJaXNfc291cmNlGAQgASgIEhUKDXRpbWVzdGFtcF91",
            "dGMYBSABKAkiYgoORXJyb3JGaWxlRW50cnkSEQoJZmlsZV9uYW1lGAEgASgJ",
            "EhIKCmVycm9yX2NvZGUYAiABKAkSEgoKZXJyb3JfdGV4dBgDIAEoCRIVCg10",
            "aW1lc3RhbXBfdXRjGAQgASgJIjYKD1RhaWxMb2dzUmVxdWVzdBINCgVsaW5l",
            "cxgBIAEoBRIUCgxtaW5fc2V2ZXJpdHkYAiABKAUiQwoHTG9nTGluZRIVCg10",
            "aW1lc3RhbXBfdXRjGAEgASgJEhAKCHNldmVyaXR5GAIgASgFEg8KB21lc3Nh",
            "Z2UYAyABKAkiEgoQUmVjb25uZWN0UmVxdWVzdCI3ChFSZWNvbm5lY3RSZXNw",
            "b25zZRIRCgl0cmlnZ2VyZWQYASABKAgSDwoHbWVzc2FnZRgCIAEoCTKVBAoN",
            "TW92ZUNsaWVudENsaRI0CglHZXRTdGF0dXMSEi5jbGkuU3RhdHVzUmVxdWVz",
            "dBoTLmNsaS5TdGF0dXNSZXNwb25zZRJACgtMaXN0Q29uZmlncxIXLmNsaS5M",
            "aXN0Q29uZmlnc1JlcXVlc3QaGC5jbGkuTGlzdENvbmZpZ3NSZXNwb25zZRJG",
            "Cg1SZWxvYWRDb25maWdzEhkuY2xpLlJlbG9hZENvbmZpZ3NSZXF1ZXN0Ghou",
            "Y2xpLlJlbG9hZENvbmZpZ3NSZXNwb25zZRJDCgxMaXN0UGFja2FnZXMSGC5j",
            "bGkuTGlzdFBhY2thZ2VzUmVxdWVzdBoZLmNsaS5MaXN0UGFja2FnZXNSZXNw",
            "b25zZRJJCg5DYW5jZWxUcmFuc2ZlchIaLmNsaS5DYW5jZWxUcmFuc2ZlclJl",
            "cXVlc3QaGy5jbGkuQ2FuY2VsVHJhbnNmZXJSZXNwb25zZRI9CgpMaXN0RXJy",
            "b3JzEhYuY2xpLkxpc3RFcnJvcnNSZXF1ZXN0GhcuY2xpLkxpc3RFcnJvcnNS",
            "ZXNwb25zZRIwCghUYWlsTG9ncxIULmNsaS5UYWlsTG9nc1JlcXVlc3QaDC5j",
            "bGkuTG9nTGluZTABEkMKElJlY29ubmVjdFdlYlNvY2tldBIVLmNsaS5SZWNv",
            "bm5lY3RSZXF1ZXN0GhYuY2xpLlJlY29ubmVjdFJlc3BvbnNlQh+qAhxEdWFs",
            "b2dEcml2ZS5Nb3ZlLkNsaWVudC5HcnBjYgZwcm90bzM="));
      // FromGeneratedCode parses the bytes, resolves them against the dependency array (empty, so
      // no other proto files are imported), and binds each CLR type to its message. The outer
      // GeneratedClrTypeInfo takes null for enums and extensions, so none are declared at file
      // level. Entries are matched to the payload's messages by position, and each property-name
      // array is matched to that message's fields by position, so reordering entries or names
      // misbinds them. A null name array, as for StatusRequest, ReloadConfigsRequest and
      // ReconnectRequest, marks a message with no fields.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.StatusRequest), global::LorriNo.Move.Client.Grpc.StatusRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.StatusResponse), global::LorriNo.Move.Client.Grpc.StatusResponse.Parser, new[]{ "Version", "AuthAvailable", "SourceConfigs", "DestinationConfigs", "PackagesInProgress", "PackagesFinished", "PackagesWithErrors", "ClientUrl" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.ListConfigsRequest), global::LorriNo.Move.Client.Grpc.ListConfigsRequest.Parser, new[]{ "IncludeDisabled" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.ListConfigsResponse), global::LorriNo.Move.Client.Grpc.ListConfigsResponse.Parser, new[]{ "Configs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.MoveConfig), global::LorriNo.Move.Client.Grpc.MoveConfig.Parser, new[]{ "Guid", "Name", "Location", "IsSource", "Disabled", "SourceLocationType" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.ReloadConfigsRequest), global::LorriNo.Move.Client.Grpc.ReloadConfigsRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.ReloadConfigsResponse), global::LorriNo.Move.Client.Grpc.ReloadConfigsResponse.Parser, new[]{ "Success", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.ListPackagesRequest), global::LorriNo.Move.Client.Grpc.ListPackagesRequest.Parser, new[]{ "StateFilter", "Max" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.ListPackagesResponse), global::LorriNo.Move.Client.Grpc.ListPackagesResponse.Parser, new[]{ "Packages" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.Package), global::LorriNo.Move.Client.Grpc.Package.Parser, new[]{ "Guid", "LorriNoId", "TimestampUtc", "FinishedUploadingMetadata", "FinishedDownloading", "FileCount", "ErrorFileCount", "AcknowledgedStatus" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.CancelTransferRequest), global::LorriNo.Move.Client.Grpc.CancelTransferRequest.Parser, new[]{ "PackageGuid" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.CancelTransferResponse), global::LorriNo.Move.Client.Grpc.CancelTransferResponse.Parser, new[]{ "Cancelled", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.ListErrorsRequest), global::LorriNo.Move.Client.Grpc.ListErrorsRequest.Parser, new[]{ "Max" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.ListErrorsResponse), global::LorriNo.Move.Client.Grpc.ListErrorsResponse.Parser, new[]{ "TaskErrors", "ErrorFiles" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.TaskError), global::LorriNo.Move.Client.Grpc.TaskError.Parser, new[]{ "ConfigId", "ErrorCode", "ErrorText", "IsSource", "TimestampUtc" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.ErrorFileEntry), global::LorriNo.Move.Client.Grpc.ErrorFileEntry.Parser, new[]{ "FileName", "ErrorCode", "ErrorText", "TimestampUtc" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.TailLogsRequest), global::LorriNo.Move.Client.Grpc.TailLogsRequest.Parser, new[]{ "Lines", "MinSeverity" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.LogLine), global::LorriNo.Move.Client.Grpc.LogLine.Parser, new[]{ "TimestampUtc", "Severity", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.ReconnectRequest), global::LorriNo.Move.Client.Grpc.ReconnectRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::LorriNo.Move.Client.Grpc.ReconnectResponse), global::LorriNo.Move.Client.Grpc.ReconnectResponse.Parser, new[]{ "Triggered", "Message" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
