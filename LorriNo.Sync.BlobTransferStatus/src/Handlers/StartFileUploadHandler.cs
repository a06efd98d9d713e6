/*
 * Makes sure the blob has a blob store file id before its upload, then reports zero progress for
 * that file.
 */
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Utils;

namespace LorriNo.Sync.BlobTransferStatus.Handlers;

public sealed class StartFileUploadHandler : ChainHandler<FileUploadContext>
{
    private readonly IFileStore _fileStore;

    public StartFileUploadHandler(IFileStore fileStore)
    {
        _fileStore = fileStore;
    }
    
    public override async Task Handle(FileUploadContext context, CancellationToken cancellationToken = default)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));

        // When no id is stored yet, one is derived from the blob's id, hash and modification time
        // and written back to the file store, so the context and the store hold the same id for
        // later handlers.
        if (!context.Blob.BlobStoreFileId.HasValue)
        {
            context.Blob.BlobStoreFileId = context.Blob.Hash != null
                ? BlobStoreKeyUtils.GenerateBlobStoreFileId(context.Blob.Id, context.Blob.Hash ?? "", context.Blob.ModificationTime)
                : context.Blob.BlobStoreFileId;
            await _fileStore.UpdateBlobStoreFileIdFromBlobTransferStateId(context.Blob.Id, context.Blob.BlobStoreFileId.Value);
        }
       
        // Reporting 0 marks the start of this file's transfer under the current transmission id.
        context.UploadReporter.FileProgress(context.Blob.Task, context.TransmissionId, context.Blob.BlobStoreFileId.Value, 0, context.Logger, cancellationToken);
        
        await base.Next(context, cancellationToken);
    }
}
