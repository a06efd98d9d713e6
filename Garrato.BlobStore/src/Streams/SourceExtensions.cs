/*
 * Builds the Akka.Streams stages that turn a stored chunk into the hashes it lists: fetch a chunk
 * by its hash-of-hash, decrypt it, then parse its payload into child hash entries one level lower.
 * RealiseAllHashes chains these stages once per level and merges every level's output into one
 * stream.
 */
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Exceptions;
using Garrato.BlobStore.Services;
using Garrato.BlobStore.DeDuplication;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Streams.Stages;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

namespace Garrato.BlobStore.Streams;

public static class SourceExtensions
{
    /// <summary>
    /// Each pass feeds on the previous pass's output, not on the input. With level 2 the result
    /// holds the input, then the level-1 hashes read from the input's chunks, then the level-0
    /// hashes read from those chunks. A level of 0 or below returns the input unchanged.
    /// </summary>
    public static Source<ChunkInformation, NotUsed> RealiseAllHashes(this Source<ChunkInformation, NotUsed> source,
        short level, IBlobStorePersistence blobStorePersistence, IEncryptionProvider encryptionProvider, CancellationToken cancellationToken)
    {
        var returnFlow = source;

        for (var l = level; l > 0; l--)
        {
            source = source.GetChunk(blobStorePersistence, l, cancellationToken)
                .Decrypt(encryptionProvider, blobStorePersistence).ConstructHashList();

            returnFlow = returnFlow.Merge(source);
        }

        return returnFlow;
    }

    public static Source<ChunkInformation, T> ConstructHashList<T>(this Source<ByteChunk, T> source)
        => source.StatefulSelectMany<ByteChunk, ChunkInformation, T>(() =>
        {
            // The factory lambda runs once per materialization, so each running stream gets its
            // own producer.
            var hashProducer = new HashListProducer();

            // Child entries keep the parent's Length and take the parent's level minus one.
            return x => hashProducer.GetHashListForLevel(x.Data.Memory)
                .Select(y => new ChunkInformation(y, (short)(x.ChunkInformation.Level - 1), x.ChunkInformation.Length));
        });

    public static Source<ByteChunk, T> Decrypt<T>(this Source<ByteChunk, T> source,
        IEncryptionProvider encryptionProvider, IBlobStorePersistence blobStorePersistence)
    =>
        source.Select(x =>
        {
            try
            {
                // A false result passes the chunk through untouched. On success the original
                // buffer is released, because the new ByteChunk owns the decrypted data.
                if (encryptionProvider.Decrypt(x.Data.Memory, out var decryptedData))
                {
                    x.Dispose();
                    return new ByteChunk(decryptedData, x.ChunkInformation);
                }

                return x;
            }
            catch (Exception e) when (e is CryptographicException or InvalidDataException)
            {
                // Chunk data is corrupt: delete the container file so the chunk is treated as missing.
                x.Dispose();
                blobStorePersistence.DeleteChunkContainerAsync(x.ChunkInformation.Hash);
                throw new Exceptions.ChunkContainerFileNotFoundException(
                    $"Corrupt chunk data for '{x.ChunkInformation.Hash}': {e.Message}. Container file deleted.");
            }
        });

    private static Source<ByteChunk, T> GetChunk<T>(this Source<ChunkInformation, T> source,
        IBlobStorePersistence blobStorePersistence, short level, CancellationToken cancellationToken) =>
            source.SelectAsync(1, async x =>
            {
                var hash = x.HashOfHash;

                return await blobStorePersistence.FetchChunk(hash, cancellationToken, level);
            });
}
