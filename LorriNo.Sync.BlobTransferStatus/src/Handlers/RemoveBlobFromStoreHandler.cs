/*
 * Final cleanup step for an uploaded file. It removes the blob's sync state entries and, when the
 * blob has a blob store file id, that file's entries too, then logs the combined count and
 * continues the chain.
 */
using LorriNo.Sync.Client.Common;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.BlobTransferStatus.Handlers;

public sealed class RemoveBlobFromStoreHandler : ChainHandler<FileUploadContext>
{
    private readonly ISyncStateService _syncStateService;

    public RemoveBlobFromStoreHandler(ISyncStateService syncStateService)
    {
        _syncStateService = syncStateService;
    }
    
    public override async Task Handle(FileUploadContext context, CancellationToken cancellationToken = default)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));

        var deletedEntries =  await _syncStateService.RemoveSyncItem(context.Blob.Id);
        var deletedFileEntries = 0;
        // The file should be deleted after successful transfer
        if (context.Blob.BlobStoreFileId != null)
        {
            // Without a file id the file count stays 0 and the log reports only the state entries;
            // for example, 1 state entry plus 2 file entries logs 3.
            deletedFileEntries = await _syncStateService.RemoveSyncFile(context.Blob.BlobStoreFileId.Value);
        }
        context.Logger.LogTrace(
            "Deleted {NumberOfStates} entries from the database in response to the file complete message",
            deletedEntries + deletedFileEntries);
        await base.Next(context, cancellationToken);
    }
}
