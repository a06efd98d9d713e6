namespace LorriNo.FileHash;

/// <summary>
/// Computes the hash of a file's content; the caller chooses how to encode it.
/// </summary>
public interface IFileHashService
{
    Task<byte[]> GetHash(FileInfo file);
}
