/*
 * Changes the reference count of a blob and of every chunk reachable from it. The id-based
 * overload looks the blob up in persistence, turning a missing blob into TopKeyNotFoundException,
 * and then calls the chunk-based overload. That overload starts an Akka stream from the top chunk,
 * expands it through RealiseAllHashes into all hashes at and below its level, and streams each
 * HashOfHash into AdjustRefCountAsync.
 */
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using Garrato.BlobStore.Client.Service.Grpc;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Streams;

namespace Garrato.BlobStore.Client.Service.Services;

public sealed class AdjustRefCountService : IRefCountService
{
    private readonly IBlobStorePersistence _blobStorePersistence;
    private readonly ActorSystem _actorSystem;

    public AdjustRefCountService(IBlobStorePersistence blobStorePersistence, ActorSystem actorSystem)
    {
        _blobStorePersistence = blobStorePersistence;
        _actorSystem = actorSystem;
    }

    public async Task AdjustRefCount(Guid blobStoreId, short count, DateTime deleteTime,
        CancellationToken cancellationToken)
    {
        var blobInformationResult =
            await _blobStorePersistence.GetBlobInformationAsync(blobStoreId, cancellationToken);

        // Match unwraps the found information or throws for the failure branch, so the code below
        // always has a blob.
        var blobInformation = blobInformationResult.Match(
            information => information,
            _ => throw new TopKeyNotFoundException(blobStoreId));

        var argument = new ChunkInformation(
            blobInformation.Hash,
            blobInformation.Level,
            (int)blobInformation.Length);

        await AdjustRefCount(argument, count, deleteTime, cancellationToken);
    }

    public async Task AdjustRefCount(ChunkInformation blobInformation, short count, DateTime deleteTime,
        CancellationToken cancellationToken)
    {
        // The stream starts from one element carrying the top hash and level; RealiseAllHashes
        // uses the level to walk down to the leaf chunks.
        var countSource = Source.Single(new ChunkInformation(blobInformation.Hash, blobInformation.Level, -1));

        var allPartsAndCountSource = countSource
            .RealiseAllHashes(blobInformation.Level, _blobStorePersistence, new RijndaelEncryptionProvider(),
                cancellationToken);

        // The materializer lives only for this call and is disposed after AdjustRefCountAsync
        // returns, so the stream has to be fully consumed inside that await.
        using var materializer = _actorSystem.Materializer();
        IAsyncEnumerable<ChunkInformation> argument = allPartsAndCountSource.RunAsAsyncEnumerable(materializer);

        await _blobStorePersistence.AdjustRefCountAsync(argument.Select(x => x.HashOfHash), count, null, cancellationToken);
    }
}
