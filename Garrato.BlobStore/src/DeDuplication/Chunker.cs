using System.Buffers;
using System.IO.Pipelines;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;

namespace Garrato.BlobStore.DeDuplication;

/// <summary>
/// Performs content defined chunking of input streams for deduplication.
/// </summary>
public class Chunker : IDisposable
{
    /// <summary>
    /// Maximum number of bytes emitted for a single chunk.
    /// </summary>
    private readonly int _maxChunkSize;

    /// <summary>
    /// Algorithm used to close chunks on content boundaries.
    /// </summary>
    private readonly DeDuplicationAlgorithm _algorithm;

    /// <summary>
    /// Chunker instance processing the next level of aggregated hashes.
    /// </summary>
    private readonly Chunker? _nextLevelChunker;

    /// <summary>
    /// Zero-based level number where the current chunker operates.
    /// </summary>
    private readonly short _level;

    /// <summary>
    /// Creates the bottom level chunker configured to use the supplied chunk size limit.
    /// </summary>
    /// <param name="maxChunkSize">Maximum byte count allowed for a generated chunk.</param>
    public Chunker(int maxChunkSize = 32736) : this(0, maxChunkSize) { }
        
    /// <summary>
    /// Creates the chunker at a specific level in the hierarchy and optionally prepares the next level.
    /// </summary>
    /// <param name="level">Zero-based hierarchy depth for the current chunker.</param>
    /// <param name="maxChunkSize">Maximum byte count allowed for a generated chunk.</param>
    private Chunker(short level, int maxChunkSize = 32768)
    {
        _level = level;
        _maxChunkSize = maxChunkSize;
        _algorithm = new DeDuplicationAlgorithm(_maxChunkSize);

        if (level < 4)
        {
            _nextLevelChunker = new Chunker((short)(level + 1), _maxChunkSize);
        }
    }

        
    /// <summary>
    /// Reads chunks from the supplied pipe reader, emits them to the provided channel, and recursively feeds metadata to the next level.
    /// </summary>
    /// <param name="channel">Destination channel receiving produced chunks.</param>
    /// <param name="reader">Pipe reader supplying the raw input stream.</param>
    /// <param name="cancellationToken">Token used to observe cancellation while producing chunks.</param>
    /// <returns>Task completed when all level-specific work finishes.</returns>
    public async Task ChunkAsync(ChannelWriter<ByteChunk> channel, PipeReader reader,
        CancellationToken cancellationToken = default)
    {
        // Note: Simplification as we asume that a chunk is never bigger than the max chunk size
        var rented = ArrayPool<byte>.Shared.Rent(_maxChunkSize);
        Memory<byte> buffer = rented;

        var numberOfChunks = 0;
        string? previousHash = default;

        var pipeOptions = new PipeOptions(
            null,
            null,
            null,
            65536L,
            32768L,
            -1,
            true);

        var pipe = new Pipe(pipeOptions);

        Task? nextLevelAwaiter = _nextLevelChunker?.ChunkAsync(channel, pipe.Reader, cancellationToken);
        while (!cancellationToken.IsCancellationRequested)
        {
            var readResult = await reader.ReadAtLeastAsync(_maxChunkSize, cancellationToken);
            if (readResult.IsCompleted)
            {
                if (readResult.Buffer.IsEmpty)
                {
                    if (numberOfChunks == 0 && _level == 0)
                    {
                        var byteChunk = ByteChunk.Create(ReadOnlySpan<byte>.Empty, Constants.ZeroSizeHash,
                            _level);
                        await channel.WriteAsync(byteChunk, cancellationToken);
                    }
                    
                    await pipe.Writer.CompleteAsync();
                    
                    break;
                }
            }

            var chunk = CreateChunk(readResult.Buffer, buffer);

            await channel.WriteAsync(chunk, cancellationToken);
            var deDuplicatedPosition = readResult.Buffer.GetPosition(chunk.ChunkInformation.Length);

            reader.AdvanceTo(deDuplicatedPosition, deDuplicatedPosition);
            numberOfChunks++;

            if (previousHash is not null && numberOfChunks == 2)
            {
                // Write hash of the first chunk to the next level
                await pipe.Writer.WriteAsync(Encoding.ASCII.GetBytes(previousHash), cancellationToken);
            }

            if (numberOfChunks > 1)
            {
                await pipe.Writer.WriteAsync(Encoding.ASCII.GetBytes(chunk.ChunkInformation.Hash), cancellationToken);
            }

            previousHash = chunk.ChunkInformation.Hash;
        }


        await reader.CompleteAsync();

        if (nextLevelAwaiter is not null)
        {
            await nextLevelAwaiter;
        }


        if (_level == 0)
        {
            channel.TryComplete();
        }
    }

    public void Dispose()
    {
        _nextLevelChunker?.Dispose();
    }

    /// <summary>
    /// Runs the content defined chunking algorithm over the provided sequence and builds the resulting byte chunk.
    /// </summary>
    /// <param name="sequence">Sequence representing the unread bytes in the pipe.</param>
    /// <param name="buffer">Working buffer receiving the bytes to be chunked.</param>
    /// <returns>Byte chunk containing the deduplicated payload and its hash.</returns>
    private ByteChunk CreateChunk(ReadOnlySequence<byte> sequence, Memory<byte> buffer)
    {
        var reader = new SequenceReader<byte>(sequence);

        var length = Math.Min(sequence.Length, _maxChunkSize);

        var span = buffer.Span[..(int)length];
        if (!reader.TryCopyTo(span))
        {
            throw new InvalidOperationException();
        }
        ReadOnlySpan<byte> deDuplicatedChunk = _algorithm.DeDuplicate(span);
        var hash = HashingTools.ComputeHashStr(deDuplicatedChunk);

        return ByteChunk.Create(deDuplicatedChunk, hash, _level);
    }
}
