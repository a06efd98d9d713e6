/*
 * Holds the per-batch stages of a sync pipeline: decide which hashes go on, fetch their chunks
 * from local persistence, and hand them to the sync dispatcher. Each stage takes and returns whole
 * batches, updates the shared SyncReport counters, and on cancellation logs the elapsed time
 * before rethrowing. At level 0 the first and last stages also read and advance the shared
 * SyncProgressTracker. Skipping and checkpointing therefore rely on batches arriving in order,
 * which SelectAsync keeps.
 */
using System.Runtime.ExceptionServices;
using Akka.Streams.Dsl;
using Garrato.BlobStore.Client;
using Garrato.BlobStore.Persistence;
using Microsoft.Extensions.Logging;

namespace Garrato.BlobStore.Streams;

internal static class StreamExtensions
{
    public static Source<IEnumerable<ChunkInformation>, T> GetRemoteExistence<T>(this Source<IEnumerable<ChunkInformation>, T> source,
        SyncProgressTracker syncProgressTracker, ISyncCallDispatcher syncCallDispatcher, short level, bool verify, bool forceSync, SyncReport report, Microsoft.Extensions.Logging.ILogger logger, CancellationToken cancellationToken) =>
        
        source.SelectAsync<IEnumerable<ChunkInformation>, IEnumerable<ChunkInformation>, T>(1, async chunks =>
        {
            var chunkList = chunks as ICollection<ChunkInformation> ?? chunks.ToList();

            // Above level 0, or when forcing, every chunk in the batch is passed on without asking
            // the destination. Only level 0 adds to the report here, so upper levels are not
            // counted.
            if (forceSync || level > 0)
            {
                if (level == 0)
                {
                    // Count the distinct leaf chunks as both total and transferred
                    var leafCount = chunkList.DistinctBy(x => x.Hash).Count();

                    report.TotalChunks += leafCount;
                    report.ChunksTransferred += leafCount;
                }

                return chunkList;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();

            // At level 0, if this batch was already processed before, we can skip the check and return an empty list.
            if (level == 0 && syncProgressTracker.CanSkip())
            {
                report.TotalChunks += chunkList.DistinctBy(x => x.Hash).Count();
                syncProgressTracker.AdvancePosition();
                return [];
            }

            // The dictionary is keyed by hash-of-hash, the form sent to the dispatcher, so
            // returned names can be mapped back to full ChunkInformation. Duplicate Hash values
            // within a batch are queried once.
            var lookup = chunkList.DistinctBy(x => x.Hash)
                .ToDictionary(k => k.HashOfHash, v => v);

            try
            {
                // Each hash the dispatcher returns, after any leading flag is stripped, must be a
                // key of lookup or the indexer throws. Those chunks are the ones passed on to be
                // fetched and counted as transferred.
                var remoteExistedChunks = await syncCallDispatcher.ChunkExistsAsync(lookup.Keys, verify, cancellationToken);
                var returningChunkList = new List<ChunkInformation>(remoteExistedChunks.Count);
                returningChunkList.AddRange(remoteExistedChunks.Select(item => lookup[CleanupHash(item)]));

                report.TotalChunks += lookup.Count;
                report.ChunksTransferred += returningChunkList.Count;

                return returningChunkList;
            }
            catch (OperationCanceledException e)
            {
                logger.LogWarning(
                    e,
                    "ChunkExistsAsync for blobstore id {BlobStoreId} was cancelled after {SecondsElapsed:N0} second(s) for {ChunkCount} chunks at level {Level}",
                    report.BlobStoreId,
                    sw.Elapsed.TotalSeconds,
                    lookup.Count,
                    level);

                throw;
            }
            finally
            {
                sw.Stop();
            }
        });

    /// <summary>
    /// A flagged hash carries one extra leading character; removing it gives the plain hash used as
    /// a lookup key.
    /// </summary>
    static string CleanupHash(string hash)
    {
        if (!HashingTools.IsFlaggedHash(hash))
            return hash;

        return hash.Substring(1);
    }

    /// <summary>
    /// Fetch chunks by their hashes.
    /// </summary>
    public static Source<IEnumerable<ByteChunk>, T> GetChunks<T>(this Source<IEnumerable<ChunkInformation>, T> source,
        short level,
        IBlobStorePersistence blobStorePersistence,
        SyncReport report,
        Microsoft.Extensions.Logging.ILogger logger,
        CancellationToken cancellationToken) =>
        
        source.SelectAsync(Math.Max(1, Environment.ProcessorCount / 2), async x =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                var collection = x as IReadOnlyCollection<ChunkInformation> ?? x.ToList();

                var returnedChunks = new Dictionary<string, ByteChunk>(collection.Count);

                var hashValuePairs = collection
                    .DistinctBy(y => y.Hash)
                    .ToDictionary(k => k.HashOfHash, v => v.Hash);

                // Fetched chunks carry the hash-of-hash in their Hash field, which is why they are
                // stored here and later looked up by HashOfHash.
                await foreach (var returnedChunk in blobStorePersistence.FetchChunks(hashValuePairs.Keys, cancellationToken))
                    returnedChunks[returnedChunk.ChunkInformation.Hash] = returnedChunk;

                // Worked case: a batch [A, B, A] fetches A once. Both A entries receive their own
                // rented copy and the fetched A is disposed at the end, while B is passed on as
                // fetched.
                var duplicates = collection
                    .Select(y => y.HashOfHash)
                    .FindDuplicates();

                var outputChunks = new List<ByteChunk>(collection.Count);

                foreach (var receivedHash in collection)
                {
                    var eHash = receivedHash.HashOfHash;

                    if (!returnedChunks.TryGetValue(eHash, out var returnedChunk))
                    {
                        // A single requested hash missing from the fetch fails the whole batch.
                        throw new ChunkNotFoundException(eHash, -1);
                    }

                    // Duplicate hashes each get their own copy of the pooled buffer;
                    // the originals are disposed below.
                    MemoryBuffer data = returnedChunk.Data;

                    if (duplicates.Contains(eHash))
                    {
                        var clone = System.Buffers.MemoryPool<byte>.Shared.Rent(data.Length);

                        data.Memory.CopyTo(clone.Memory);
                        data = new MemoryBuffer(clone, data.Length);
                    }

                    // The output ChunkInformation restores the full hash from hashValuePairs and
                    // stamps this stage's level.
                    returnedChunk = new ByteChunk(data,
                        new ChunkInformation(hashValuePairs[returnedChunk.ChunkInformation.Hash], level,
                            returnedChunk.ChunkInformation.Length));

                    outputChunks.Add(returnedChunk);
                }

                foreach (var duplicate in duplicates)
                {
                    if (returnedChunks.TryGetValue(duplicate, out var returnedChunk))
                        returnedChunk.Dispose();
                }

                return outputChunks.AsEnumerable();
            }
            catch (OperationCanceledException e)
            {
                logger.LogWarning(
                    e,
                    "GetChunks for blobstore id {BlobStoreId} was cancelled after {SecondsElapsed:N0} second(s)",
                    report.BlobStoreId,
                    sw.Elapsed.TotalSeconds);

                throw;
            }
            finally
            {
                sw.Stop();
            }
        });

    public static Source<IEnumerable<ByteChunk>, T> TransferChunkToDestination<T>(this Source<IEnumerable<ByteChunk>, T> source,
            ISyncCallDispatcher syncCallDispatcher, SyncProgressTracker syncProgressTracker, short level, SyncReport report, Microsoft.Extensions.Logging.ILogger logger, CancellationToken cancellationToken) =>
        
        source.SelectAsync(1, async chunks =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var chunkList = chunks as ICollection<ByteChunk> ?? chunks.ToList();

            try
            {
                var transferredChunks = await syncCallDispatcher.TransferChunks(chunkList, cancellationToken);
                var transferredList = transferredChunks as ICollection<ByteChunk> ?? transferredChunks.ToList();

                // Only chunks the dispatcher reports as transferred are counted, and only level-0
                // ones add bytes, so BytesTransferred tracks leaf data.
                foreach (var chunk in transferredList)
                {
                    if (chunk.ChunkInformation.Level == 0)
                        report.BytesTransferred += chunk.ChunkInformation.Length;
                }

                report.ReportProgress();

                // The checkpoint advances by the number of chunks sent in the batch, not the
                // number returned, and only at level 0. This matches AdvancePosition on skipped
                // level-0 batches.
                if (level == 0)
                    await syncProgressTracker.MarkAsTransferred(chunkList.Count);

                return transferredList.AsEnumerable();
            }
            catch (OperationCanceledException e)
            {
                logger.LogWarning(
                    e,
                    "TransferChunkToDestination for blobstore id {BlobStoreId} was cancelled after {SecondsElapsed:N0} second(s) for {ChunkCount} chunks",
                    report.BlobStoreId,
                    sw.Elapsed.TotalSeconds,
                    chunkList.Count);

                throw;
            }
            finally
            {
                sw.Stop();
            }
        });

    /// <summary>
    /// Filter out level 0 chunks
    /// </summary>
    public static Source<ByteChunk, T> IsAboveLevel0<T>(this Source<ByteChunk, T> source) =>
        source.Where(x => x.ChunkInformation.Level > 0);
}
