namespace Garrato.BlobStore.DeDuplication;

/// <summary>
/// Implements the deterministic content-defined chunking used by the blob store.
/// </summary>
public class DeDuplicationAlgorithm
{
    /// <summary>
    /// Upper bound imposed on the size of a produced chunk.
    /// </summary>
    private readonly int _maxChunkSize;

    /// <summary>
    /// Power of the base used by the rolling hash based on <see cref="DeDupConstants.PrimeBase"/>.
    /// </summary>
    private readonly ulong _powerN;

    public DeDuplicationAlgorithm(int maxChunkSize)
    {
        _maxChunkSize = maxChunkSize;
        _powerN = DeDupConstants.ComputePowerN();
    }

    /// <summary>
    /// Scans the incoming data and returns the earliest chunk boundary using rolling hash evaluation.
    /// </summary>
    /// <param name="blob">Source data stream chunk.</param>
    /// <returns>Deduplicated chunk boundary slice, or the whole input when no boundary is found.</returns>
    public ReadOnlySpan<byte> DeDuplicate(ReadOnlySpan<byte> blob)
    {
        // The first window tested ends at MinChunkSize and covers bytes 2014..2045. Inputs no
        // longer than MinChunkSize are returned whole, with no hashing.
        var i = DeDupConstants.MinChunkSize;
        ulong previousHash = 0;
        var firstTime = true;
        while (i < blob.Length)
        {
            var pos = i - DeDupConstants.WinSize;
            if (firstTime) // calc hash from beginning
            {
                previousHash = Hash(blob.Slice(pos, DeDupConstants.WinSize));
                firstTime = false;
            }
            else // calc using recursive multiply hash
            {
                // Later windows slide by one byte and reuse the previous hash instead of rehashing
                // all 32 bytes.
                previousHash = Hash(blob, pos, previousHash);
            }


            // A zero hash never ends a chunk, not even once i reaches _maxChunkSize. Byte i is
            // excluded from the slice, so the chunk length equals i.
            if (previousHash != 0 && (previousHash % DeDupConstants.HashModulo == 0 || i >= _maxChunkSize))
            {
                return blob.Slice(0, i);
            }

            i++;
        }

        return blob;
    }

    /// <summary>
    /// Computes the rolling hash recursively by removing the left-most byte and adding a new value.
    /// </summary>
    /// <param name="blob">Input buffer used to extract the byte values.</param>
    /// <param name="pos">Position within the buffer where the current rolling window ends.</param>
    /// <param name="previousHash">Hash of the previous window.</param>
    /// <returns>New hash value that incorporates the added byte.</returns>
    private ulong Hash(ReadOnlySpan<byte> blob, int pos, ulong previousHash)
    {
        // previousHash is below PrimeMod, so multiplying it by 257 stays well inside long range.
        var newValue = (long)previousHash * (long)DeDupConstants.PrimeBase;
        // Adding recursively with value to be added
        newValue += blob[(pos + DeDupConstants.WinSizeMinus1)]; // (pos + WinSize - 1)
        newValue %= (long)DeDupConstants.PrimeMod;

        // Subtracting recursiveley with value to be removed
        newValue -= (long)(_powerN * blob[pos - 1] % DeDupConstants.PrimeMod);

        // The leaving byte blob[pos - 1] had weight PrimeBase^31 in the old window and
        // PrimeBase^32 after the multiply, hence _powerN. After the subtraction the value lies in
        // (-PrimeMod, PrimeMod), so one addition brings it back into range.
        if (newValue < 0)
        {
            newValue += (long)DeDupConstants.PrimeMod;
        }
        return (ulong)newValue;
    }

    /// <summary>
    /// Computes the initial rolling hash across a full chunk-sized window.
    /// </summary>
    /// <param name="blob">Buffer containing the bytes that seed the rolling hash.</param>
    /// <returns>Initial window hash.</returns>
    private static ulong Hash(ReadOnlySpan<byte> blob)
    {
        // This is a polynomial hash. For example, bytes {1, 2} give (1 * 257 + 2) mod PrimeMod =
        // 259.
        ulong hashValue = 0;
        foreach (var ch in blob)
        {
            ulong byteVal = ch; // typecast from byte to ulong
            hashValue *= DeDupConstants.PrimeBase;
            hashValue += byteVal;
            hashValue %= DeDupConstants.PrimeMod;
        }
        return hashValue;
    }
}
