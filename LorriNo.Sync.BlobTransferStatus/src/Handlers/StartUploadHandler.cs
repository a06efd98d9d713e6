/*
 * Asks the server to start an upload for the selected task and revision, and uses the reply to
 * decide whether the chain goes on. Only a reply that is not scanning, not version-not-found, not
 * an error and not completed stores its TransmissionId on the context and calls the next handler.
 * Every other case returns early.
 */
using LorriNo.Sync.Client.Common;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.BlobTransferStatus.Handlers;

public class StartUploadHandler : ChainHandler<BlobTransferContext>
{
    private readonly ISyncStateService _syncStateService;
    private readonly IRevisionResetService _revisionResetService;

    public StartUploadHandler(ISyncStateService syncStateService, IRevisionResetService revisionResetService)
    {
        _syncStateService = syncStateService;
        _revisionResetService = revisionResetService;
    }
    public override async Task Handle(BlobTransferContext context, CancellationToken cancellationToken = default)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));

        var transmissionStart = await context.UploadReporter.StartUpload(context.Item.TaskId, context.Item.Revision, cancellationToken);
        // Scanning is not treated as a failure: the handler returns without calling SetFailure,
        // which ends this run for the task.
        if (transmissionStart.IsScanning)
        {
            context.Logger.LogInformation("Task {TaskId} is scanning for malware", context.Item.TaskId);
            return;
        }

        // Handle version not found - cleanup and skip to next task
        if (transmissionStart.IsVersionNotFound)
        {
            context.Logger.LogWarning("Version not found on server for task {TaskId}, cleaning up local state", context.Item.TaskId);
            await _revisionResetService.CleanupLocalState(context.Item.TaskId, cancellationToken);
            return;
        }

        // This is checked after scanning and version-not-found, so those two cases never reach
        // SetFailure, even when IsError is also set.
        if (transmissionStart.IsError)
        {
            context.SetFailure("Failed to start upload; " + transmissionStart.ErrorMessage);
            return;
        }

        // When the server reports that no files are left, the task's sync jobs and its in-progress
        // revision record are cleared locally.
        if (transmissionStart.UploadCompleted)
        {
            // no more files available
            await _syncStateService.CleanSyncJobsForTask(context.Item.TaskId);
            await _syncStateService.DeleteUploadRevisionInProgress(context.Item.TaskId);
            context.Logger.LogInformation("Successfully done uploading all files for revision");
            return;
        }

        context.TransmissionId = transmissionStart.TransmissionId;
        
        await base.Next(context, cancellationToken);
    }
}
