using System.Runtime.CompilerServices;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Utilities.Proto;
using Grpc.Core;

namespace Garrato.BlobStore.Client;

/// <summary>
/// Client of the blob store utilities service.
/// </summary>
public sealed class GrpcBlobStoreUtilitiesClient(BlobStoreUtilitiesService.BlobStoreUtilitiesServiceClient client) : IBlobStoreUtilitiesClient
{
    public IAsyncEnumerable<ChunkDetail> GetBlobInformation(Guid blobId) =>
        ListChunks(new ListChunksRequest { BlobId = blobId.ToString() });

    /// <summary>
    /// Lists the chunks under a top key and its level instead of a blob id.
    /// </summary>
    public IAsyncEnumerable<ChunkDetail> GetBlobInformation(string topKey, short level) =>
        ListChunks(new ListChunksRequest { TopKey = topKey, Level = level });

    private async IAsyncEnumerable<ChunkDetail> ListChunks(ListChunksRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var call = client.ListChunks(request, cancellationToken: cancellationToken);

        await foreach (var chunk in call.ResponseStream.ReadAllAsync(cancellationToken))
        {
            yield return new ChunkDetail(chunk.Hash, (short)chunk.Level, chunk.Length, chunk.StoreLength);
        }
    }

    public async IAsyncEnumerable<BlobInfoEx> ListBlobs(int count)
    {
        using var call = client.ListBlobs(new ListBlobsRequest { Count = count });

        await foreach (var blob in call.ResponseStream.ReadAllAsync())
        {
            yield return new BlobInfoEx(blob.BlobId, blob.BlobKey, blob.BlobLevel, blob.LastAccessTime.ToDateTimeOffset(),
                blob.DeleteTime?.ToDateTimeOffset(), blob.AssumedLength);
        }
    }

    public async Task<bool> VerifyBlob(Guid blobId) =>
        (await client.VerifyBlobAsync(new VerifyBlobRequest { BlobId = blobId.ToString() })).Verified;
}
