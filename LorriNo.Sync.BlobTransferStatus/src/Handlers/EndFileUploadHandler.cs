/*
 * Finishes the upload of one file. It reports the finished file and its byte count to the server
 * through the reporter, and then passes the file context on to the next handler. A server error or
 * a cancellation is recorded as a failure on the context instead of being thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Patterns.Chain;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.BlobTransferStatus.Handlers;

public sealed class EndFileUploadHandler : ChainHandler<FileUploadContext>
{
    public override async Task Handle(FileUploadContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            // A file without a blob-store id cannot be reported, so this throws before any message
            // is sent.
            if (!context.Blob.BlobStoreFileId.HasValue)
                throw new ArgumentNullException(nameof(context.Blob.BlobStoreFileId));
            
            // Report transferred file to server:
            var result = await context.UploadReporter.FileComplete(taskId: context.Blob.Task,
                transmissionId: context.TransmissionId,
                blobStoreFileId: context.Blob.BlobStoreFileId.Value,
                bytesTransferred: context.LastReport.BytesTransferred,
                uniqueId: context.UniqueId,
                context.Logger,
                cancellationToken);

            // When the server reports an error, the failure is stored and Next is skipped, which
            // ends this file's chain.
            if (result.IsError)
            {
                context.SetFailure(result.ErrorMessage);
                return;
            }
            
            await base.Next(context, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the report or in later handlers becomes a context failure
            // instead of propagating.
            context.SetFailure("Upload cancelled.");
        }
    }
}
