using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Services.BlobStoreCleanup;

public interface IBlobStoreCleanup
{
    Task TopKeyCleanup(ILogger logger, CancellationToken cancellationToken);

    Task RefCountCleanup(ILogger logger, CancellationToken cancellationToken);

    Task DeleteUnusedChunks(ILogger logger, CancellationToken cancellationToken);
}
