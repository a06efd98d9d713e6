using LorriNo.Sync.Rest.v2;
using SMBLibrary;

namespace LorriNo.Sync.Client.Common;

public static class SambaTaskErrorMapper
{
    /// <summary>
    /// Refused credentials and a share or folder that is not there are configuration errors; any
    /// other status is an error of the task's side.
    /// </summary>
    public static (TaskErrorCode, ErrorType) Map(NTStatus status, bool isSource = false) => status switch
    {
        NTStatus.STATUS_LOGON_FAILURE or NTStatus.STATUS_ACCESS_DENIED or NTStatus.STATUS_ACCOUNT_DISABLED
            => (TaskErrorCode.AccessDenied, ErrorType.ConfigError),
        NTStatus.STATUS_BAD_NETWORK_NAME or NTStatus.STATUS_OBJECT_PATH_NOT_FOUND or NTStatus.STATUS_OBJECT_NAME_NOT_FOUND
            => (TaskErrorCode.LocationNotFound, ErrorType.ConfigError),
        _ => (TaskErrorCode.GenericSyncError, isSource ? ErrorType.SourceError : ErrorType.DestinationError)
    };
}
