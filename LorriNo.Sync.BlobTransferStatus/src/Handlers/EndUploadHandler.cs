/*
 * Ends the upload of a whole revision. It sends UploadComplete for the task and transmission, and
 * then decides the outcome. On success it deletes the in-progress upload revision and continues
 * the chain. A plain error sets a failure on the context. An error that the reporter flags as
 * malware scanning marks the task's remote state as scanning, cleans its sync jobs, deletes the
 * in-progress revision, and stops without setting a failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LorriNo.Sync.BlobTransferStatus.Services.Domain;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores.Domain;
using LanvoTec.Patterns.Chain;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.BlobTransferStatus.Handlers;

public class EndUploadHandler
    : ChainHandler<BlobTransferContext>
{
    private readonly ISyncStateService _syncStateService;

    public EndUploadHandler(ISyncStateService syncStateService)
    {
        _syncStateService = syncStateService;
    }

    public override async Task Handle(BlobTransferContext context, CancellationToken cancellationToken = default)
    {
        if (context == null)
            throw new ArgumentNullException(nameof(context));
        
        var result = await context.UploadReporter.UploadComplete(
            context.Item.TaskId,
            context.TransmissionId,
            context.Logger,
            cancellationToken);

        // An error with IsScanningForMalware set (server code 451, see
        // UploadReporter.UploadComplete) is handled as a pending state, not as a failure.
        if (result.IsError)
        {
            if (!result.IsScanningForMalware)
            {
                context.SetFailure(result.ErrorMessage);
                return;
            }

            context.Logger.LogInformation("Version for task {TaskId} is scanning", context.Item.TaskId);
            await _syncStateService.SetMalwareScanningStatusAsync(context.Item.TaskId, StateType.RemoteState, true, cancellationToken);
            await _syncStateService.CleanSyncJobsForTask(context.Item.TaskId);
            await _syncStateService.DeleteUploadRevisionInProgress(context.Item.TaskId);
            // Returning without Next ends the chain here, even though no failure was recorded.
            return;
        }
        
        // The in-progress revision is removed only after the server has accepted the completion.
        await _syncStateService.DeleteUploadRevisionInProgress(context.Item.TaskId);
        
        context.Logger.LogInformation("Successfully done uploading all files for revision");
        await base.Next(context, cancellationToken);
    }
}
