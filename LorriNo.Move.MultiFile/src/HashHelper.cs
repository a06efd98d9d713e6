using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace LorriNo.Move.MultiFile;

/// <summary>
/// Utility function to check if a list of streams contain duplicates
/// </summary>
public static class HashHelper
{
    /// <summary>
    /// Group a list of byte arrays by their content, removing duplicates.
    /// </summary>
    /// <param name="files"></param>
    /// <returns></returns>
    [Obsolete("This call is obsoleted by GroupByHash(IEnumerable<Stream> streams")]
    public static Dictionary<string, byte[]> GroupByHash(IEnumerable<byte[]> files)
    {
        var result = new Dictionary<string, byte[]>();
        foreach (var file in files)
        {
            var sha256Value = CalculateHash(file);
            // Only the first array with a given hash is kept; later duplicates are dropped.
            if (!result.ContainsKey(sha256Value))
            {
                result.Add(sha256Value, file);
            }
        }
        return result;
    }

    /// <summary>
    /// Group a list of streams by the calculated hash of their content, removing duplicates
    /// </summary>
    /// <param name="streams"></param>
    /// <returns>Dictionary of HashString, Stream. </returns>
    public static IDictionary<string, Stream> GroupByHash(IEnumerable<Stream> streams)
    {
        var output = new ConcurrentDictionary<string, Stream>();
        // Streams are hashed in parallel, so which of several identical streams is kept does not
        // follow input order.
        Parallel.ForEach(streams, stream =>
        {
            // Hashing reads from the current position to the end. Resetting needs a seekable
            // stream, and each stream is left at its end.
            stream.Position = 0;
            var hash = CalculateHash(stream);
            output.TryAdd(hash, stream);
        });

        return output;
    }

    private static string CalculateHash(Stream stream)
    {
        return Convert.ToBase64String(SHA256.HashData(stream));
    }

    private static string CalculateHash(byte[] buffer)
    {
        return Convert.ToBase64String(SHA256.HashData(buffer));
    }
}
