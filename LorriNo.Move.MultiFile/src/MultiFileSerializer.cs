/*
 * Packs a sequence of streams into one stream and unpacks it again, each entry written as an
 * 8-byte length followed by that many bytes, with no count or terminator. EncodeAsync writes the
 * frames in order. DecodeAsync calls ReadNextEntryAsync repeatedly; each call reads one length
 * prefix and has a fresh MultiFileStreamReader copy the payload into a new TempFile. Running out
 * of input where a length prefix should start ends decoding, and any other shortfall throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LorriNo.Move.MultiFile;

/// <summary>
/// Serializer to serialize multiple files of unknown length in one single stream.
///
/// Format: [ [8-byte length of blob] [blob] (repeat) ]
/// </summary>
internal static class MultiFileSerializer
{
    /// <summary>
    /// Each frame costs 8 bytes beyond its payload, so entries of 3 and 5 bytes encode to 8+3+8+5 =
    /// 24 bytes.
    /// </summary>
    private const int LengthSize = sizeof(long);

    /// <summary>
    /// Serialize a MultiFile to a stream.
    /// </summary>
    /// <param name="destination">The destination stream</param>
    /// <param name="multiFile">The content of a MultiFile</param>
    /// <param name="cancellationToken"></param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    /// <exception cref="OverflowException"></exception>
    /// <exception cref="Exception"></exception>
    public static async Task EncodeAsync(Stream destination, MultiFile multiFile, CancellationToken cancellationToken)
    {
        if (multiFile == null)
        {
            throw new ArgumentNullException(nameof(multiFile));
        }
        if (multiFile.Files == null)
        {
            throw new ArgumentNullException(nameof(multiFile));
        }

        foreach (var entry in multiFile.Files)
        {
            // Cancellation is checked between entries and is also passed into the write and the
            // copy below.
            cancellationToken.ThrowIfCancellationRequested();

            if (entry.Length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(Stream.Length));
            }

            if (entry.Length > long.MaxValue)
            {
                throw new OverflowException("MultiFile-format does not support files larger than " + int.MaxValue / 1024 + " MB");
            }
         
            // Write 8-byte length
            var lengthBytes = BitConverter.GetBytes(entry.Length);
            // BitConverter uses the platform byte order both here and in ToInt64 in
            // ReadNextEntryAsync, so the prefix round-trips between machines of the same
            // endianness.
            await destination.WriteAsync(lengthBytes, 0, lengthBytes.Length, cancellationToken);

            // Write entry data
            entry.Position = 0;
            // The copy starts from position 0, so the whole stream follows its prefix and matches
            // the Length already written; this needs each entry to be seekable.
            await entry.CopyToAsync(destination, 81920, cancellationToken);

        }
    }

    /// <summary>
    /// Deserialize a MultiFile stream to multiple TempFiles
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="tempFileDirectory"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static async Task<ICollection<TempFile>> DecodeAsync(Stream stream, string tempFileDirectory, CancellationToken cancellationToken)
    {
        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }
        var list = new List<TempFile>();

        // The first read happens before the loop, so an input with no frames yields an empty list.
        ReadResult result = await ReadNextEntryAsync(stream, tempFileDirectory, cancellationToken);

        while (result.FoundMore)
        {
            list.Add(result.Data);
            result = await ReadNextEntryAsync(stream, tempFileDirectory, cancellationToken);
        }

        // The returned TempFile streams are left at the end of their written data.
        return list;
    }

    private static async Task<ReadResult> ReadNextEntryAsync(Stream stream, string tempFileDirectory, CancellationToken cancellationToken)
    {
        try
        {
            var reader = new MultiFileStreamReader(stream, tempFileDirectory);
            Memory<byte> buffer = new byte[LengthSize];

            // With throwOnEndOfStream set, fewer than 8 remaining bytes raise
            // EndOfStreamException, which the catch below turns into Done.
            int numberOfBytesRead = await stream.ReadAtLeastAsync(buffer, LengthSize, throwOnEndOfStream: true, cancellationToken);
            if (numberOfBytesRead != LengthSize)
            {
                throw new Exception("Parsing error: Invalid multi-file format in input stream. Expected 4-byte length description or end-of-file.");
            }
            var lengthOfNextBlob = BitConverter.ToInt64(buffer.Span);

            // A negative decoded length makes ReadToFileAsync throw ArgumentException, which this
            // method does not catch.
            var result = await reader.ReadToFileAsync(lengthOfNextBlob, cancellationToken);

            if (!result.Success)
            {
                throw new Exception(
                    $"Parsing error: Unable to read blob in multi-file. Expected {lengthOfNextBlob} bytes, but got {result.BytesRead}");
            }

            return ReadResult.Ok(result.Data);
        }
        catch (EndOfStreamException)
        {
            return ReadResult.Done();
        }
    }
    /// <summary>
    /// Data is set only when FoundMore is true.
    /// </summary>
    private class ReadResult
    {
        public bool FoundMore;
        public TempFile Data;

        public static ReadResult Done()
        {
            return new ReadResult { FoundMore = false };
        }

        public static ReadResult Ok(TempFile data)
        {
            return new ReadResult { FoundMore = true, Data = data };
        }
    }
}
