using Garrato.BlobStore.Persistence;

namespace Garrato.BlobStore.Client;

public interface IBlobStoreUtilitiesClient
{
    /// <summary>
    /// Gets information about a specific Blob store
    /// </summary>
    IAsyncEnumerable<ChunkDetail> GetBlobInformation(Guid blobId);

    /// <summary>
    /// List all Blobs in the blob store.
    /// </summary>
    IAsyncEnumerable<BlobInfoEx> ListBlobs(int count);

    /// <summary>
    /// Verify blob store integrity.
    /// </summary>
    Task<bool> VerifyBlob(Guid blobId);
}
