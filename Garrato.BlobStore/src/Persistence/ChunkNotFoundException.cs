/*
 * Reports a missing chunk, giving its hash and level in the message.
 */
namespace Garrato.BlobStore.Persistence;

public class ChunkNotFoundException : Exception
{
    /// <summary>
    /// Level is -1 when the caller passes none.
    /// </summary>
    public ChunkNotFoundException(string hash, short level = -1)
    {
        Hash = hash;
        Level = level;
    }

    public string Hash { get; }

    public short Level { get; }

    public override string Message =>
        $"Chunk not found. Hash: {Hash}, Level: {Level}";
}
