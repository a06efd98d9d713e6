namespace LorriNo.Sync.Client.Actors.Source;

public enum SourceTaskState
{
    NotStarted,
    AcquiringTaskStatus,
    HealthChecking,
    CheckingPendingTransfers,
    ScanningFolder,
    CheckingRevisionConsistency,
    UpdatingBlobStore,
    SavingToLocalStorage,
    CreatingDiff,
    TransferringMetadata,
    TransferringFiles,
    WaitingForServerMalwareScan,
    CommittingDiff
}

public interface ISourceTaskData;

public interface ISourceTaskMessages;
