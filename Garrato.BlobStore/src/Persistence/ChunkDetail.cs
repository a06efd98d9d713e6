/*
 * Per-chunk details: hash, tree level, data length and stored length.
 */
namespace Garrato.BlobStore.Persistence;

public record ChunkDetail(string Hash, short Level, long Length, long StoreLength);
