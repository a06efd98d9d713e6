/*
 * Copies a requested number of bytes from a shared input stream into a new TempFile, in chunks
 * through a pooled buffer. It reports how many bytes it actually got rather than throwing when the
 * input ends early.
 */
using System;
using System.Buffers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LorriNo.Move.MultiFile;

internal class MultiFileStreamReader
{
    private readonly Stream stream;
    private readonly string tempFileDirectory;

    public MultiFileStreamReader(Stream stream, string tempFileDirectory)
    {
        this.stream = stream;
        this.tempFileDirectory = tempFileDirectory;
    }

    public async Task<ReadResult> ReadToFileAsync(long bytesToGet, CancellationToken cancellationToken)
    {
        if (bytesToGet < 0) throw new ArgumentException(nameof(bytesToGet));

        var bufferSize = 16384;
        // Rent may return a larger array, so the slice below caps each read at bufferSize; finally
        // returns the array even if a read throws.
        var rentedBuffer = ArrayPool<byte>.Shared.Rent(bufferSize);
        Memory<byte> buffer = rentedBuffer;
    
        try
        {
            var tempFile = new TempFile(tempFileDirectory);
            var tempFileStream = tempFile.GetTempFileStream();

            var bytesRemaining = bytesToGet;
            var bytesReadSoFar = 0L;
            // With bytesToGet of 0 the loop never runs, which gives an empty file with Success
            // true.
            while (bytesRemaining > 0)
            {
                // The int cast is safe because the value never exceeds bufferSize; for 40000 bytes
                // the reads ask for 16384, 16384, then 7232.
                var slice = buffer.Slice(0, (int)Math.Min(bytesRemaining, bufferSize));

                var thisBytesRead = await stream.ReadAsync(slice, cancellationToken);
                // A zero-byte read means the input ended early, so the loop stops and Success
                // comes out false.
                if (thisBytesRead == 0)
                {
                    break;
                }
                bytesRemaining -= thisBytesRead;
                bytesReadSoFar += thisBytesRead;
                await tempFileStream.WriteAsync(slice.Slice(0, thisBytesRead), cancellationToken);
            }
            await tempFileStream.FlushAsync(cancellationToken);

            return new ReadResult
            {
                Success = (bytesReadSoFar == bytesToGet),
                BytesRead = bytesReadSoFar,
                Data = tempFile
            };
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rentedBuffer);
        }
    }

    public class ReadResult
    {
        public bool Success;
        public long BytesRead;
        public TempFile Data;
    }
}
