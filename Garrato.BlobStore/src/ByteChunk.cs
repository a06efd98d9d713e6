using System.Buffers;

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

    /// <summary>
    /// Copies the data into a pooled buffer that the new chunk owns.
    /// </summary>
    public static ByteChunk Create(ReadOnlySpan<byte> data, string hash, short level)
    {
        var owner = MemoryPool<byte>.Shared.Rent(data.Length);
        data.CopyTo(owner.Memory.Span);
        return new ByteChunk(new MemoryBuffer(owner, data.Length), new ChunkInformation(hash, level, data.Length));
    }
}
