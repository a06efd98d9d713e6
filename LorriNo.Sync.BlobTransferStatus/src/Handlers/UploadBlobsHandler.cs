/*
 * Uploads every file listed in the transfer's sync states, one at a time, through a per-file
 * chain: start upload, upload blob, end upload, remove blob from store. The first file whose chain
 * does not succeed ends the work. Only when every file succeeds is the transfer context handed to
 * the next handler.
 */
namespace LorriNo.Sync.BlobTransferStatus.Handlers;

using LanvoTec.Patterns.Chain;

public sealed class UploadBlobsHandler : ChainHandler<BlobTransferContext>
{
    private readonly IChainHandlerResolver _chainHandlerResolver;

    public UploadBlobsHandler(IChainHandlerResolver chainHandlerResolver)
    {
        _chainHandlerResolver = chainHandlerResolver;
    }

    public override async Task Handle(BlobTransferContext context, CancellationToken cancellationToken = default)
    {
        var builder = new ChainHandlerFactory<FileUploadContext>(_chainHandlerResolver);
        // The chain is built once and reused for every file, and each file gets a fresh context.
        var uploadChain = builder
            .Link<StartFileUploadHandler>()
            .Link<UploadBlobHandler>()
            .Link<EndFileUploadHandler>()
            .Link<RemoveBlobFromStoreHandler>();

        foreach (var fileToUpload in context.Item.SyncStates)
        {
            var uploadContext = new FileUploadContext(context.UploadReporter, context.TransmissionId, fileToUpload, context.Logger);

            await uploadChain.RunChain(uploadContext, cancellationToken);
            if (!uploadContext.Succeeded)
            {
                // This returns without calling Next, so later files and later handlers never run.
                return;
            }
        }

        await Next(context, cancellationToken);
    }
}
