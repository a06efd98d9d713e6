namespace Garrato.BlobStore.Persistence;

/// <summary>
/// Plain length and stored (encrypted) length of one stored chunk.
/// </summary>
public record ChunkInfo(string Hash, long Length, long StoreLength);
