/*
 * Implements the pull callbacks by forwarding each one straight to the blob store persistence
 * layer or, for reference counts, to the ref count service. The only additions are fixed arguments
 * on two of the calls and turning one result into a bool.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Garrato.BlobStore.Client.Service.Grpc;
using Garrato.BlobStore.Persistence;

namespace Garrato.BlobStore.Client;

public class PullClientCallbackHandlers : IPullClientCallbackHandlers
{
    readonly IBlobStorePersistence blobStorePersistence;
    readonly IRefCountService refCountService;

    public PullClientCallbackHandlers(IBlobStorePersistence blobStorePersistence, IRefCountService refCountService)
    {
        this.blobStorePersistence = blobStorePersistence;
        this.refCountService = refCountService;
    }

    public IAsyncEnumerable<string> CheckChunkExistence(HashSet<string> keys, bool verify, CancellationToken cancellationToken)
    {
        return blobStorePersistence.ChunkExistsAsync(keys, verify, cancellationToken);
    }

    public Task TransferChunks(IEnumerable<ByteChunk> chunks, bool verify, CancellationToken cancellationToken)
    {
        // Always passes false as the second StoreChunks argument; what that flag controls is
        // decided by the persistence layer, not here.
        return blobStorePersistence.StoreChunks(chunks, false, verify, cancellationToken);
    }

    public Task AdjustRefCount(ChunkInformation chunkInformation, short count, System.DateTime deleteTime, CancellationToken cancellationToken)
    {
        return refCountService.AdjustRefCount(chunkInformation, count, deleteTime, cancellationToken);
    }

    public Task SetTopHash(string key, short level, long length, System.Guid blobStoreId, CancellationToken cancellationToken)
    {
        // Reorders the arguments to match StoreTopHashAsync's signature and passes a null
        // transaction.
        return blobStorePersistence.StoreTopHashAsync(blobStoreId, level, key, length, transaction: null, cancellationToken);
    }

    public async Task<bool> TopKeyExistsAsync(System.Guid blobStoreId, CancellationToken cancellationToken)
    {
        // IsT0 is true only when the result holds its first case; any other case comes back as
        // false.
        return (await blobStorePersistence.GetBlobInformationAsync(blobStoreId, cancellationToken)).IsT0;
    }
}
