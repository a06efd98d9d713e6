/*
 * String constants and builders for actor names and timer keys used by the sync client, grouped
 * into source-side, destination-side, timer and top-level names. Fixed names are constants. Names
 * that must differ per task or per blob are built from a Guid, so callers pass an id instead of
 * composing the string themselves.
 */
namespace LorriNo.Sync.Client.Actors
{
    public static class ActorNames
    {
        public static class Source
        {
            public const string AcquireSourceTaskStatus = "acquire-source-task-status";
            public const string HealthCheck = "health-check";
            public const string CheckPendingTransfers = "check-pending-transfers";
            public const string CheckRevisionConsistency = "check-revision-consistency";
            public const string FolderScanner = "folder-scanner";
            public const string UpdateBlobStore = "update-blob-store";
            public const string SaveToLocalStore = "save-to-local-store";
            public const string CreateDiff = "create-diff";
            public const string SendMetadata = "send-metadata";
            public const string TransferFiles = "transfer-files";
            public const string WaitForMalwareScan = "wait-for-malware-scan";
            public const string CommitTransferDiff = "commit-transfer-diff";
            public const string CreateBlobTransferJob = "create-blob-transfer-job";
            public const string WaitForTransferJobComplete = "wait-for-transfer-job-complete";
            public const string ResumeRevision = "resume-revision";
            public const string QuarantineFiles = "quarantine-files";

            /// <summary>
            /// Appends a fresh random Guid in N format (32 hex digits, no hyphens) after the task
            /// id, so two calls for the same task never give the same name: the result reads
            /// source-task-{hyphenated task id}-{32 hex digits}. A caller cannot rebuild this name
            /// later from the task id alone.
            /// </summary>
            public static string TaskInstance(Guid taskId) => $"source-task-{taskId}-{Guid.NewGuid():N}";
        }

        public static class Destination
        {
            public const string AcquireTaskStatus = "acquire-task-status";
            /// <summary>
            /// Holds the same value as Source.HealthCheck; being in a different nested class does
            /// not make the strings differ.
            /// </summary>
            public const string HealthCheck = "health-check";
            public const string FetchFolderStructure = "fetch-folder-structure";
            public const string DownloadRemoteState = "download-remote-state";
            public const string FetchLocalRevision = "fetch-local-revision";
            public const string LoadDiff = "load-diff";
            public const string DownloadBlobs = "download-blobs";
            public const string UpdateRemoteState = "update-remote-state";
            public const string UpdateDestinationFolder = "update-destination-folder";
            public const string ReportErrors = "report-errors";
            public const string SendDesktopNotification = "send-desktop-notification";
            public const string SynchronizeLocation = "synchronize-location";
            public const string RedownloadFailedBlobs = "redownload-failed-blobs";
            public const string CleanUp = "clean-up";
            public const string ReportRevisionResolved = "report-revision-resolved";

            /// <summary>
            /// Formats the blob id with N, which drops the hyphens, so the name depends only on the
            /// blob id and repeats for the same blob, unlike TaskInstance.
            /// </summary>
            public static string DownloadBlob(Guid blobStoreFileId) => $"download-blob-{blobStoreFileId:N}";
            public static string TaskInstance(Guid taskId) => $"destination-task-{taskId}-{Guid.NewGuid():N}";
        }

        /// <summary>
        /// Timer keys: in Akka's timer scheduler, starting a timer under a key already in use
        /// replaces the earlier timer. Keys that embed a task or blob id therefore keep each task's
        /// timers apart, while repeated starts for the same id replace each other rather than
        /// stack.
        /// </summary>
        public static class Timers
        {
            public const string PollConfigurations = "poll-configurations";
            public const string RetryRedownload = "retry-redownload";

            public static string TransferFileActor(Guid taskId) => $"transfer-file-actor-{taskId}";
            public static string CheckTransferJobComplete(Guid taskId) => $"check-transfer-job-complete-{taskId}";
            public static string MalwareScanWait(Guid taskId) => $"malware-scan-wait-{taskId}";
            public static string DeleteAllStates(Guid taskId) => $"delete-all-states-{taskId}";
            public static string DeleteStates(Guid taskId) => $"delete-states-{taskId}";
            /// <summary>
            /// Uses the default hyphenated Guid format, unlike DownloadBlob, so this key and that
            /// actor name have different shapes for the same blob id.
            /// </summary>
            public static string RetryDownloadBlob(Guid blobStoreFileId) => $"retry-download-blob-{blobStoreFileId}";
            public static string RetryDownloadComplete(Guid taskId) => $"retry-download-complete-{taskId}";
        }
        public static class TopLevel
        {
            public const string CarrierDetection = "carrier-detection";
            public const string ConfigurationPoller = "configuration-poller";
            public const string SourceTaskSupervisor = "source-task-supervisor";
            public const string DestinationTaskSupervisor = "destination-task-supervisor";
            public const string ErrorReporting = "error-reporting";
            public const string StateManager = "state-manager";
            public const string MalwarePoller = "malware-poller";
        }
    }
}
