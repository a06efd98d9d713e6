/*
 * Nullable blob store settings for persistence, upstream store, chunk paths and batch limits; any
 * setting left unset stays null.
 */
namespace Garrato.BlobStore.Configuration;

public class BlobStoreOptions
{
    public const string BlobStore = "BlobStore";
    public string? BlobStorePersistence { get; set; }

    public Uri? UpstreamBlobStore { get; set; }

    public string? ChunkStoreBasePath { get; set; }

    public string? ChunkStorePath { get; set; }

    public int? BatchSize { get; set; }

    public long? MaxTransferBatchBytes { get; set; }
}
