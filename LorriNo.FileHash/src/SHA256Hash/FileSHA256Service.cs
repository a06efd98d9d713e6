using System.Security.Cryptography;

namespace LorriNo.FileHash.SHA256Hash;

/// <summary>
/// SHA-256 of a file, read as a stream so large files are not loaded into memory.
/// </summary>
public class FileSHA256Service : IFileHashService
{
    public async Task<byte[]> GetHash(FileInfo file)
    {
        await using var stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
        return await SHA256.HashDataAsync(stream);
    }
}
