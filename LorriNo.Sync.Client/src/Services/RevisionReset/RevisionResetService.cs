using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Services.RevisionReset;

/// <summary>
/// Drops what a source task keeps of an upload, so its next run reconciles with the server's state
/// and uploads anew.
/// </summary>
public class RevisionResetService(IBlobTransferStateStore blobTransferStateStore, ISyncStateService syncStateService,
    IStateStore stateStore, ILogger<RevisionResetService> logger) : IRevisionResetService
{
    public async Task CleanupLocalState(Guid taskId, CancellationToken cancellationToken)
    {
        await blobTransferStateStore.DeleteBlobTransferJob(taskId);
        await syncStateService.DeleteUploadRevisionInProgress(taskId);
        await stateStore.DiscardTransferDiff(taskId);
        await stateStore.SetReconciledWithServer(taskId, false, cancellationToken);
    }

    /// <summary>
    /// The server's version is given up by never completing its upload; the local side is reset.
    /// </summary>
    public async Task<bool> CancelVersionAndCleanup(Guid taskId, CancellationToken cancellationToken)
    {
        try
        {
            await CleanupLocalState(taskId, cancellationToken);
            return true;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Resetting the upload of task {TaskId} failed", taskId);
            return false;
        }
    }
}
