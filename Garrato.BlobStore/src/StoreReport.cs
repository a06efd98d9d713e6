namespace Garrato.BlobStore;

/// <summary>
/// Sizes and chunk counts of one store operation; sizes are in bytes.
/// </summary>
public class StoreReport
{
    public Guid BlobStoreId { get; set; }
    public long TotalSize { get; set; }
    public int TotalChunks { get; set; }
    public long DuplicatedBytes { get; set; }
    public int DuplicatedChunks { get; set; }
    public long StoredSize { get; set; }
    public int StoredChunks { get; set; }

    /// <summary>
    /// Number of chunks seen per tree level.
    /// </summary>
    public Dictionary<short, int> ChunkLevels { get; } = new();

    public void IncrementChunkLevel(short level) => ChunkLevels[level] = ChunkLevels.GetValueOrDefault(level) + 1;
}
