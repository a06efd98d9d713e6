using System.Security.Cryptography;
using System.Text;

namespace Garrato.BlobStore;

public static class HashingTools
{
    /// <summary>
    /// Base64 of the SHA-256 of the data.
    /// </summary>
    public static string ComputeHashStr(ReadOnlySpan<byte> data) => Convert.ToBase64String(SHA256.HashData(data));

    /// <summary>
    /// The storage key of a chunk: the hash of its hash.
    /// </summary>
    public static string CreateHashOfHash(string hash) => ComputeHashStr(Encoding.ASCII.GetBytes(hash));

    public static IEnumerable<string> CreateHashOfHash(this IEnumerable<string> hashes) => hashes.Select(CreateHashOfHash);

    /// <summary>
    /// A flagged hash carries a leading '-', which no base64 hash starts with.
    /// </summary>
    public static bool IsFlaggedHash(string hash) => hash.StartsWith('-');
}
