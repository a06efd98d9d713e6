/*
 * Splits a stream of byte chunks into 44-byte ASCII hash strings. A trailing partial hash is kept
 * in instance state and put in front of the next chunk, so a hash split across two calls still
 * comes out whole. Calls must therefore be made in stream order, and each result must be
 * enumerated to the end, because the remainder is only updated after the loop finishes.
 */
using System.Buffers;
using System.Text;

namespace Garrato.BlobStore.DeDuplication;

/// <summary>
/// Produces the list of hashes for all chunks of a level
/// </summary>
public class HashListProducer
{
    /// <summary>
    /// Length in bytes of a single encoded hash.
    /// </summary>
    private const int HashLength = 44;

    private readonly byte[] _remainderData = new byte[HashLength];
    /// <summary>
    /// Slice of _remainderData holding the unconsumed tail. It is at most 43 bytes, because whole
    /// hashes are always taken out first.
    /// </summary>
    private ReadOnlyMemory<byte> _remainder = ReadOnlyMemory<byte>.Empty;

    public IEnumerable<string> GetHashListForLevel(ReadOnlyMemory<byte> chunk)
    {
        byte[]? bufferData = default;
        var buffer = ArrayPool<byte>.Shared.Rent(chunk.Length);
        chunk.CopyTo(buffer);

        var data = buffer.AsMemory().Slice(0, chunk.Length);

        try
        {
            if (_remainder.Length > 0)
            {
                // Example: a 10-byte remainder plus a 78-byte chunk gives 88 bytes. That yields
                // two hashes and leaves no remainder.
                var totalLength = chunk.Length + _remainder.Length;
                bufferData = ArrayPool<byte>.Shared.Rent(totalLength);

                data = bufferData.AsMemory().Slice(0, totalLength);

                _remainder.CopyTo(data);
                chunk.CopyTo(data[_remainder.Length..]);
            }

            while (data.Length >= HashLength)
            {
                var hash = data[..HashLength];
                yield return Encoding.ASCII.GetString(hash.Span);
                data = data[HashLength..];
            }

            if (data.Length > 0)
            {
                // This fits the 44-byte array because the loop leaves fewer than 44 bytes.
                data.CopyTo(_remainderData);
                _remainder = _remainderData.AsMemory().Slice(0, data.Length);
            }
            else
            {
                _remainder = ReadOnlyMemory<byte>.Empty;
            }
        }
        finally
        {
            if (bufferData is not null)
            {
                ArrayPool<byte>.Shared.Return(bufferData);
            }
        }
    }
}
