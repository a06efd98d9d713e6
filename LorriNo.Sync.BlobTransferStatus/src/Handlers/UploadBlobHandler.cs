/*
 * Pushes one blob to the server through the blob transfer sync service and stores the returned
 * report on the context as LastReport. Every push gets a new correlation id, which the logging
 * scope carries along with the file id and the task. Failures never escape this handler.
 * Cancellation, a missing local blob and any other exception each set a failure on the context and
 * stop the chain, and a missing blob also cancels the task's version and resets its state. Only a
 * successful push calls the next handler.
 */
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Extensions;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.BlobTransferStatus.Handlers;

public sealed class UploadBlobHandler : ChainHandler<FileUploadContext>
{
    private readonly IBlobTransferSyncService _blobTransferSyncService;
    private readonly IRevisionResetService _revisionResetService;

    public UploadBlobHandler(IBlobTransferSyncService blobTransferSyncService, IRevisionResetService revisionResetService)
    {
        _blobTransferSyncService = blobTransferSyncService;
        _revisionResetService = revisionResetService;
    }
    
    public override async Task Handle(FileUploadContext context, CancellationToken cancellationToken = default)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));

        // This check is just to silence warning CS8602
        if (context.Blob?.BlobStoreFileId is null)
        {
            throw new ArgumentNullException(nameof(context.Blob.BlobStoreFileId));
        }
        
        // A fresh id for each attempt lets the log lines of this push be told apart from other
        // pushes of the same file.
        var syncCorrelationId = Guid.NewGuid();
        using var scope = context.Logger.BeginScope(new Dictionary<string, object?>
        {
            ["SyncCorrelationId"] = syncCorrelationId,
            ["BlobStoreFileId"] = context.Blob.BlobStoreFileId,
            ["ConfigurationId"] = context.Blob.Task
        });
        
        try
        {
            // Each progress value, in bytes, is logged and forwarded as file progress for this
            // transmission. Progress<T> posts the callback to the synchronization context captured
            // here, or to the thread pool when there is none.
            var progressReporter = new Progress<long>(progress =>
            {
                context.Logger.LogDebug("Transmitted {Progress} bytes to server", progress);
                context.UploadReporter.FileProgress(context.Blob.Task, context.TransmissionId, context.Blob.BlobStoreFileId.Value, progress, context.Logger, cancellationToken);
            });
            context.Logger.LogDebug(
                "Transmitting file with blob store id {BlobStoreFileId} to server",
                context.Blob.BlobStoreFileId);
            context.LastReport =
                await _blobTransferSyncService.Push(context.Blob.BlobStoreFileId.Value, syncCorrelationId,
                    progressReporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes a failure on the context rather than an exception, so the
            // caller sees it as a failed transfer.
            context.SetFailure("Operation cancelled when transferring blobs");
            return;
        }
        catch (RpcException ex) when (ex.IsBlobNotFoundError())
        {
            context.Logger.LogWarning(
                "Blob not found locally for blob store id {BlobStoreFileId}, cancelling version and cleaning up",
                context.Blob.BlobStoreFileId);

            // Only RpcExceptions that IsBlobNotFoundError matches reach this branch; other RPC
            // errors fall through to the general catch below. The result of the cleanup changes
            // only the failure message.
            var recoverySuccessful = await _revisionResetService.CancelVersionAndCleanup(
                context.Blob.Task,
                cancellationToken);

            if (recoverySuccessful)
            {
                context.SetFailure(
                    "Blob {BlobId} not found locally for task {TaskId}. Recovery successful - version cancelled and state reset.",
                    context.Blob.BlobStoreFileId,
                    context.Blob.Task);
            }
            else
            {
                context.SetFailure(
                    "Blob {BlobId} not found locally for task {TaskId}. Recovery failed - could not cancel version.",
                    context.Blob.BlobStoreFileId,
                    context.Blob.Task);
            }
            return;
        }
        // Catch exception of failed sync due to database problems or disk full
        catch (Exception ex)
        {
            context.SetFailure(
                "Failed to transfer file to server; error: {ErrorMessage}",
                ex.Message);
            return;
        }
        
        await base.Next(context, cancellationToken);
    }
}
