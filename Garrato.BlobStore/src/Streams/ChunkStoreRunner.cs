/*
 * Stores a stream of chunks once each and reports on the run. Run chains the stages:
 * RemoveDuplicates drops chunks whose hash already passed, Grouped batches them, Encrypt spreads
 * batches over parallel workers, StoreChunksToBlobStore writes each batch and tallies leaves, and
 * the flattened chunk information feeds StoreTopHash, whose first Guid becomes the returned task.
 * The seen-hash set, the report and the run flag are per-instance state, so an instance runs once;
 * stages on different threads update the report's stored and duplicate figures under a lock on it.
 */
using System.Data;
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Streams.Stages;

namespace Garrato.BlobStore.Streams;

public class ChunkStoreRunner
{
    private readonly IBlobStorePersistence _blobStorePersistence;
    private readonly IEncryptionProvider _encryptionProvider;
    private readonly ActorMaterializer _materializer;
    private readonly int _parallelization;
    private readonly StoreReport _storeReport;
    /// <summary>
    /// Hashes already passed by RemoveDuplicates in this run; a later chunk whose hash is here is
    /// dropped.
    /// </summary>
    private readonly HashSet<string> _seenHashes;
    private bool _hasRun;

    public ChunkStoreRunner(IBlobStorePersistence blobStorePersistence, ActorMaterializer materializer,
        int parallelization = 4)
    {
        _blobStorePersistence = blobStorePersistence;
        _materializer = materializer;
        _parallelization = parallelization;
        _encryptionProvider = new RijndaelEncryptionProvider();
        _storeReport = new StoreReport();
        _seenHashes = new HashSet<string>(1024);
    }

    public (TMat writer, StoreReport report, Task<Guid> rootHash) Run<TMat>(Source<ByteChunk, TMat> source,
            CancellationToken cancellationToken, IDbTransaction? transaction = null)
    {
        // A second run would start with the hashes and totals left from the first, so its repeated
        // chunks would be dropped and counted wrongly.
        if (_hasRun)
        {
            throw new InvalidOperationException(
                "ChunkStoreRunner can only be run once. Create a new instance for each store operation.");
        }
        _hasRun = true;

        // Grouped(32) makes batches of at most 32 chunks, so 70 chunks give 32, 32 and 6.
        // Sink.FirstOrDefault completes the Guid task with the first value StoreTopHash emits, or
        // the default Guid if none; Keep.Both returns the source's materialized value alongside
        // it.
        var (mat, garbageIdTask) = RemoveDuplicates(source)
            .Grouped(32)
            .Via(Encrypt())
            .Via(StoreChunksToBlobStore(cancellationToken, transaction))
            .SelectMany(byteChunks =>
                byteChunks.Select(byteChunk => byteChunk.ChunkInformation))
            .StoreTopHash(_blobStorePersistence, transaction, _storeReport, cancellationToken)
            .ToMaterialized(Sink.FirstOrDefault<Guid>(), Keep.Both)
            .Run(_materializer);

        return (mat, _storeReport, garbageIdTask);
    }

    private Flow<IEnumerable<ByteChunk>, IEnumerable<ByteChunk>, NotUsed> Encrypt()
    {
        return LoadBalance(Flow.Create<IEnumerable<ByteChunk>>()
            .Select(EncryptChunks), _parallelization);
    }

    private IEnumerable<ByteChunk> EncryptChunks(IEnumerable<ByteChunk> byteChunks)
    {
        var byteChunkList = new List<ByteChunk>(byteChunks.Count());
        foreach (var byteChunk in byteChunks)
        {
            var encryptedData = _encryptionProvider.Encrypt(byteChunk.Data.Memory);

            // The new chunk keeps hash and level but records the plaintext length taken from the
            // original buffer, not the encrypted length.
            byteChunkList.Add(new ByteChunk(
                encryptedData,
                new ChunkInformation(byteChunk.ChunkInformation.Hash,
                    byteChunk.ChunkInformation.Level, byteChunk.Data.Length)));
            // The plaintext buffer is released once its encrypted copy exists, so the original
            // chunk must not be used after this.
            byteChunk.Dispose();
        }

        return byteChunkList.AsEnumerable();
    }

    /// <summary>
    /// Balance hands each element to one of workerCount async copies of worker, waiting until all
    /// have demand; Merge emits results as they finish, so batches may leave in a different order
    /// than they came.
    /// </summary>
    private static Flow<TIn, TOut, NotUsed> LoadBalance<TIn, TOut>(Flow<TIn, TOut, NotUsed> worker, int workerCount)
    {
        return Flow.FromGraph(GraphDsl.Create<FlowShape<TIn, TOut>>(b =>
        {
            var balance = b.Add(new Balance<TIn>(workerCount, true));
            var merge = b.Add(new Merge<TOut>(workerCount));

            for (var i = 0; i < workerCount; i++)
            {
                b.From(balance).Via(worker.Async()).To(merge);
            }

            return new FlowShape<TIn, TOut>(balance.In, merge.Out);
        }));
    }

    private Flow<IEnumerable<ByteChunk>, IEnumerable<ByteChunk>, NotUsed> StoreChunksToBlobStore(
        CancellationToken cancellationToken, IDbTransaction? transaction = null)
    {
        // Parallelism 1 writes one batch at a time and keeps batch order.
        return Flow.Create<IEnumerable<ByteChunk>>()
            .SelectAsync(1, async byteChunks =>
            {
                var byteChunkCollection = byteChunks as ICollection<ByteChunk> ?? byteChunks.ToList();
                // Only leaves (level 0) are checked and counted; higher-level chunks are stored
                // but not tallied.
                var leaves = byteChunkCollection.Where(x => x.ChunkInformation.Level == 0).ToList();
                // ChunkExistsAsync answers the hashes that the store lacks.
                var missing = await _blobStorePersistence.ChunkExistsAsync(
                    leaves.Select(x => x.ChunkInformation.HashOfHash).ToHashSet(), false, cancellationToken).ToHashSetAsync();
                // The whole batch is written regardless of the check; the check only decides how
                // each leaf is counted.
                await _blobStorePersistence.StoreChunks(byteChunkCollection, true,
                    false, cancellationToken, transaction);

                // A leaf the store already held is reused; the others were written now.
                lock (_storeReport)
                {
                    foreach (var leaf in leaves)
                    {
                        if (missing.Contains(leaf.ChunkInformation.HashOfHash))
                        {
                            _storeReport.StoredSize += leaf.ChunkInformation.Length;
                            _storeReport.StoredChunks++;
                        }
                        else
                        {
                            _storeReport.DuplicatedBytes += leaf.ChunkInformation.Length;
                            _storeReport.DuplicatedChunks++;
                        }
                    }
                }

                return byteChunkCollection.AsEnumerable();
            });
    }

    private Source<ByteChunk, TMat> RemoveDuplicates<TMat>(Source<ByteChunk, TMat> source) =>
        source.Where(byteChunk =>
        {
            // Every chunk counts toward its level before deduplication, repeats included.
            _storeReport.IncrementChunkLevel(byteChunk.ChunkInformation.Level);
            if (byteChunk.ChunkInformation.Level == 0)
            {
                // Totals cover every leaf seen, so a leaf repeated three times adds its length
                // three times here.
                _storeReport.TotalSize += byteChunk.Data.Length;
                _storeReport.TotalChunks++;
            }

            // HashSet.Add returns false for a hash already present, marking this chunk as a
            // repeat.
            var alreadySeen = !_seenHashes.Add(byteChunk.ChunkInformation.Hash);
            if (alreadySeen)
            {
                if (byteChunk.ChunkInformation.Level == 0)
                {
                    // The store stage updates the same figures from another thread.
                    lock (_storeReport)
                    {
                        _storeReport.DuplicatedBytes += byteChunk.Data.Length;
                        _storeReport.DuplicatedChunks++;
                    }
                }

                // A dropped chunk reaches no later stage, so its buffer is released here.
                byteChunk.Dispose();
            }

            return !alreadySeen;
        });
}
