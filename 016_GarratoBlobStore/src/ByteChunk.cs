namespace Garrato.BlobStore;

/// <summary>
/// Owns its buffer: disposing the chunk disposes Data, so a chunk must be disposed exactly once.
/// </summary>
public readonly struct ByteChunk(MemoryBuffer data, ChunkInformation chunkInformation) : IDisposable
{
    public MemoryBuffer Data { get; } = data;
    public ChunkInformation ChunkInformation { get; } = chunkInformation;

    public void Dispose()
    {
        Data.Dispose();
    }
}
