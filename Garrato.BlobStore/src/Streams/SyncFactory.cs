/*
 * Assembles the sync pipeline for one blob tree, from its top-level hash down to its leaves.
 * SyncFactory holds the persistence, dispatcher, encryption and progress services and passes them
 * to every level's stages. SyncFactoryOptions supplies the batch limits and the force and verify
 * switches.
 */
using Akka;
using Akka.Streams.Dsl;
using Garrato.BlobStore.Client;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Streams.Stages;

namespace Garrato.BlobStore.Streams;

public class SyncFactoryOptions
{
    /// <summary>
    /// Transfer all chunks, whether or not they exist. Default false.
    /// </summary>
    public bool ForceSync { get; set; }

    /// <summary>
    /// Verify chunk existence based on checksum, or by filename alone. Default false.
    /// </summary>
    public bool Verify { get; set; }

    /// <summary>
    /// Max number of chunks in a single transfer request batch.
    /// Default 256.
    /// </summary>
    public int BatchSize { get; set; } = 256;

    /// <summary>
    /// Max total chunk bytes in a single transfer request batch. Default 16 MiB.
    /// </summary>
    public long MaxTransferBatchBytes { get; set; } = 16777216;
}

public class SyncFactory
{
    private IBlobStorePersistence _blobStorePersistence;
    private ISyncCallDispatcher _syncCallDispatcher;
    private IEncryptionProvider _encryptionProvider;
    private SyncProgressTracker _syncProgressTracker;
    private SyncFactoryOptions _blobStoreOptions;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    public SyncFactory(
        IBlobStorePersistence blobStorePersistence,
        ISyncCallDispatcher syncCallDispatcher,
        IEncryptionProvider encryptionProvider,
        SyncProgressTracker syncProgressTracker,
        SyncFactoryOptions blobStoreOptions,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        _blobStorePersistence = blobStorePersistence;
        _syncCallDispatcher = syncCallDispatcher;
        _encryptionProvider = encryptionProvider;
        _syncProgressTracker = syncProgressTracker;
        _blobStoreOptions = blobStoreOptions;
        _logger = logger;
    }

    public Source<ChunkInformation, NotUsed> Sync(
        string hash,
        short topLevel,
        SyncReport report,
        CancellationToken cancellationToken)
    {
        // The root entry starts at topLevel. Each loop pass handles one level, and its output is
        // the next level's hash list.
        Source<ChunkInformation, NotUsed> source = Source.Single(new ChunkInformation(hash, topLevel, 0));
        for (var level = topLevel; level >= 0; level--)
        {
            // For each level: batch hashes by count, keep those the existence check returns, fetch
            // them and rebatch by count and total bytes, then transfer. After that, level-0 chunks
            // are dropped and the rest are decrypted to read their child hashes at the level
            // below. After the level-0 pass every chunk is filtered out, so the returned source
            // emits nothing; running it to completion drives the whole sync.
            source = source
                .Grouped(_blobStoreOptions.BatchSize)
                .GetRemoteExistence(_syncProgressTracker, _syncCallDispatcher, level, _blobStoreOptions.Verify,
                    _blobStoreOptions.ForceSync, report, _logger, cancellationToken)
                .SelectMany(x => x)
                .Grouped(_blobStoreOptions.BatchSize)
                .GetChunks(level, _blobStorePersistence, report, _logger, cancellationToken)
                .SelectMany(x => x)
                .GroupedWeighted(_blobStoreOptions.BatchSize, _blobStoreOptions.MaxTransferBatchBytes, chunk => chunk.Data.Length)
                .TransferChunkToDestination(_syncCallDispatcher, _syncProgressTracker, level, report, _logger, cancellationToken)
                .SelectMany(x => x)
                .IsAboveLevel0()
                .Decrypt(_encryptionProvider, _blobStorePersistence)
                .ConstructHashList();
        }

        return source;
    }
}
