namespace Garrato.BlobStore.Client.Service.Grpc;

public interface IRefCountService
{
    /// <summary>
    /// Adjust RefCount of TopKey and all chunks under the top key.
    /// </summary>
    Task AdjustRefCount(
        Guid blobStoreId, short count, DateTime deleteTime, CancellationToken cancellationToken);

    /// <summary>
    /// Adjust RefCount of just a Chunk.
    /// </summary>
    Task AdjustRefCount(
        ChunkInformation chunkInformation, short count, DateTime deleteTime, CancellationToken cancellationToken);
}
