namespace LorriNo.Sync.Rest.v2;

public enum TaskErrorCode
{
    GenericSyncError,
    InvalidTaskConfiguration,
    AccessDenied,
    LocationNotFound
}

public enum FileErrorCode
{
    UnknownError,
    AccessDenied,
    StatusSharingViolation
}

public enum ErrorType
{
    ConfigError,
    SourceError,
    DestinationError
}
