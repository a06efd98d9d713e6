using LorriNo.Sync.Client.Common.Domain;
using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Common;

/// <summary>
/// Bookkeeping of the blobs waiting for upload, per task and revision.
/// </summary>
public interface ISyncStateService
{
    IAsyncEnumerable<SyncJobDescription> GetItemsReadyForSync();
    Task DeleteUploadRevisionInProgress(Guid taskId);
    Task<int> RemoveSyncItem(Guid entityId);
    Task<int> RemoveSyncFile(Guid entityId);
    Task CleanSyncJobsForTask(Guid taskId);
    Task PauseSyncTask(Guid taskId);
    Task UnpauseSyncTask(Guid taskId);
    Task<bool> IsTaskPausedAsync(Guid taskId);
    bool IsTaskPaused(Guid taskId);
    Task<bool> IsWaitingForMalwareScanningCompletedAsync(Guid taskId, StateType stateType, CancellationToken cancellationToken);
    Task SetMalwareScanningStatusAsync(Guid taskId, StateType stateType, bool isScanning, CancellationToken cancellationToken);
    void SetMalwareScanningStatus(Guid taskId, StateType stateType, bool isScanning, CancellationToken cancellationToken);
}
