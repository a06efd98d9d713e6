/*
 * Read-only row shape for a chunk's location: container path, byte offset, stored and chunk
 * lengths, optional delete time, and a container-expired flag.
 */
#pragma warning disable CS8618

namespace Garrato.BlobStore.Persistence.Sqlite.Providers;

public sealed class ChunkPositionDto
{
    public string Hash { get; init; } = "";
    public string PartialPathToContainer { get; init; } = "";
    public long Offset { get; init; }
    public int Length { get; init; }
    public int ChunkLength { get; init; }
    public string? DeleteTime { get; init; }
    public bool IsContainerFullyExpired { get; init; }
}
