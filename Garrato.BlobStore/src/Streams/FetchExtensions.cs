/*
 * Fetches stored chunks back from persistence and decrypts them. RealiseLeafHashes walks a chunk
 * tree down from a given level by repeating fetch, decrypt and ConstructHashList once per level;
 * FetchChunks turns each batch of hashes into a list of buffers through FetchAndSortChunks, which
 * fetches, decrypts and reorders them to match the request.
 */
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Persistence;
using System.Buffers;

namespace Garrato.BlobStore.Streams;

public static class FetchExtensions
{
    public static Source<ChunkInformation, NotUsed> RealiseLeafHashes(this Source<ChunkInformation, NotUsed> source,
        short level, IBlobStorePersistence blobStorePersistence, IEncryptionProvider encryptionProvider,
        CancellationToken cancellationToken)
    {
        // One pass per level: level 2 adds two fetch-decrypt-expand passes, and level 0 returns
        // the source unchanged.
        for (var i = level; i > 0; i--)
        {
            source = source
                .GetChunk(blobStorePersistence, cancellationToken)
                .Decrypt(encryptionProvider, blobStorePersistence)
                .ConstructHashList();
        }

        return source;
    }

    public static Source<IEnumerable<MemoryBuffer>, T> FetchChunks<T>(this Source<IEnumerable<string>, T> source,
        IBlobStorePersistence blobStorePersistence,
        IEncryptionProvider encryptionProvider) =>
        source.SelectAsync<IEnumerable<string>, IEnumerable<MemoryBuffer>, T>(1, async hashes =>
            await FetchAndSortChunks(blobStorePersistence, encryptionProvider, hashes).ToListAsync());

    private static Source<ByteChunk, T> GetChunk<T>(this Source<ChunkInformation, T> source,
        IBlobStorePersistence blobStorePersistence,
        CancellationToken cancellationToken) =>
        source.SelectAsync(1, async x =>
        {
            // Chunks are fetched by the hash of their hash, not by the hash itself.
            var hash = HashingTools.CreateHashOfHash(x.Hash);
            return await blobStorePersistence.FetchChunk(hash, cancellationToken, x.Level);
        });

    private static async IAsyncEnumerable<MemoryBuffer> FetchAndSortChunks(
        IBlobStorePersistence blobStorePersistence, IEncryptionProvider encryptionProvider, IEnumerable<string> hashes)
    {
        // Each requested hash becomes its hash of hash; this list drives both the lookups below
        // and the output order.
        var hashList = hashes.CreateHashOfHash().ToList();
        var fetchedChunks = blobStorePersistence.FetchChunks(hashList);
        var buffers = new Dictionary<string, MemoryBuffer>(hashList.Count);

        await foreach (var byteChunk in fetchedChunks)
        {
            try
            {
                // If Decrypt reports false, the fetched buffer is kept as it came back.
                buffers[byteChunk.ChunkInformation.Hash] =
                    encryptionProvider.Decrypt(byteChunk.Data.Memory, out var decrypted)
                        ? decrypted
                        : byteChunk.Data;
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or InvalidDataException)
            {
                // On corrupt data the chunk is released and its container deleted before the error
                // is raised.
                byteChunk.Dispose();
                blobStorePersistence.DeleteChunkContainerAsync(byteChunk.ChunkInformation.Hash);
                throw new Exceptions.ChunkContainerFileNotFoundException(
                    $"Corrupt chunk data for '{byteChunk.ChunkInformation.Hash}': {ex.Message}. Container file deleted.");
            }
        }

        // Duplicate hashes were stored once but still occupy one slot per occurrence, so serving the
        // same buffer again for a repeated hash would double-return it to the pool and corrupt its
        // ArrayPool bucket. Remember which hashes appear more than once, and hand out a copy for each of their slots.
        var duplicates = hashList.FindDuplicates();

        foreach (var hash in hashList)
        {
            // Output follows the requested order, not fetch order; a hash with no fetched chunk
            // raises ChunkNotFoundException.
            if (!buffers.TryGetValue(hash, out var buffer))
            {
                throw new ChunkNotFoundException(hash);
            }

            if (duplicates.Contains(hash))
            {
                var copy = MemoryPool<byte>.Shared.Rent(buffer.Length);
                buffer.Memory.CopyTo(copy.Memory);
                yield return new MemoryBuffer(copy, buffer.Length);
            }
            else
            {
                yield return buffer;
            }
        }

        // These originals were never handed out, so they are released here; this runs only once
        // the caller enumerates to the end.
        foreach (var hash in duplicates)
        {
            if (buffers.TryGetValue(hash, out var dupBuffer))
            {
                dupBuffer.Dispose();
            }
        }
    }
}
