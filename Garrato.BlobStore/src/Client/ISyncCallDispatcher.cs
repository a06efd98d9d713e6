namespace Garrato.BlobStore.Client;

public interface ISyncCallDispatcher
{
    /// <summary>
    /// Transfer list of chunks and return what chunks are still missing from the recieving ends blobstore.
    /// </summary>
    Task<IReadOnlyCollection<string>> ChunkExistsAsync(
        IEnumerable<string> hashes, bool verify, CancellationToken cancellationToken);

    /// <summary>
    /// Transfer chunks and return what chunks have been recieved and stored in the recieving ends blobstore.
    /// </summary>
    Task<IEnumerable<ByteChunk>> TransferChunks(
        IEnumerable<ByteChunk> chunks,
        CancellationToken cancellationToken);

    /// <summary>
    /// Transfer the top chunk hash to the recieving end, and associates it with a guid.
    /// </summary>
    Task TransferTopHash(
        string hash,
        int level,
        Guid blobStoreId,
        long length,
        CancellationToken cancellationToken);

    /// <summary>
    /// Increases recieving end chunkRefCount. Is needed for new blobs to not be immediately deleted.
    /// </summary>
    Task InitiateRefCount(
        string topHash,
        int topLevel,
        CancellationToken cancellationToken);
}
