using System.Security.Cryptography;
using System.Text;

namespace LorriNo.Sync.Utils;

public static class BlobStoreKeyUtils
{
    /// <summary>
    /// The same file entry, content hash and modification time always give the same id.
    /// </summary>
    public static Guid GenerateBlobStoreFileId(Guid id, string hash, DateTime modificationTime) =>
        new(MD5.HashData(Encoding.UTF8.GetBytes($"{id:N}:{hash}:{modificationTime.ToUniversalTime().Ticks}")));
}
