namespace Garrato.BlobStore;

/// <summary>
/// Hash, tree level and plain length of one chunk; chunks are stored under HashOfHash.
/// </summary>
public readonly struct ChunkInformation(string hash, short level, int length)
{
    public string Hash { get; } = hash;
    public short Level { get; } = level;
    public int Length { get; } = length;
    public string HashOfHash => HashingTools.CreateHashOfHash(Hash);
}

/// <summary>
/// Compares hash and level only; lengths of local and remote chunks may differ.
/// </summary>
public sealed class ChunkInformationEqualityComparer : IEqualityComparer<ChunkInformation>
{
    public bool Equals(ChunkInformation x, ChunkInformation y) => x.Hash == y.Hash && x.Level == y.Level;

    public int GetHashCode(ChunkInformation obj) => HashCode.Combine(obj.Hash, obj.Level);
}
