namespace LorriNo.Sync.Client.Actors.Destination;

public enum DestinationTaskState
{
    NotStarted,
    AcquiringTaskStatus,
    HealthChecking,
    FetchingFolderStructure,
    FetchingLocalRevision,
    DownloadingAndStoreRemoteState,
    LoadingDiff,
    DownloadingBlobs,
    UpdatingRemoteState,
    UpdatingDestinationFolder,
    ReportingErrors,
    SendingNotification,
    CleaningDestinationTaskJob,
    SynchronizingLocation,
    RedownloadingFailedBlobs,
    ReportingRevisionResolved
}
