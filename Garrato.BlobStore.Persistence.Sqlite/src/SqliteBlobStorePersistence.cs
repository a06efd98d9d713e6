/*
 * Implements blob-store persistence over SQLite by sending most reads and writes as messages to a
 * database actor and awaiting its reply, while chunk bytes are read either through a
 * fetch-dispatcher actor or straight from container files via the file service. Chunk locations
 * (container path, offset, length) come from the SQLite provider, and relative container paths are
 * joined onto the configured chunk store path. Most replies are matched by type: a Status.Failure
 * has its cause rethrown, and any other unexpected type becomes an exception. Transactions are
 * opened, committed and rolled back through the same actor, and the IDbTransaction it hands back
 * can be passed into the store, ref-count and delete calls.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data;
using System.Runtime.CompilerServices;
using Akka;
using Akka.Actor;
using Akka.Hosting;
using Garrato.BlobStore;
using Garrato.BlobStore.Configuration;
using Garrato.BlobStore.Persistence.Sqlite.Actors;
using static Garrato.BlobStore.Persistence.Sqlite.Actors.Commands;
using static Garrato.BlobStore.Persistence.Sqlite.Actors.Responses;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using Garrato.BlobStore.Persistence.Sqlite.Services;
using Microsoft.Data.Sqlite;
using OneOf;
using OneOf.Types;
using MemoryBuffer = Garrato.BlobStore.MemoryBuffer;
using Success = Garrato.BlobStore.Persistence.Sqlite.Actors.Responses.Success;

namespace Garrato.BlobStore.Persistence.Sqlite;

/// <summary>
/// All fields are set once in the constructor and never reassigned, so the class keeps no per-call
/// state of its own; every database change is a message to the actors below.
/// </summary>
public class SqliteBlobStorePersistence : IBlobStorePersistence
{
    private readonly ISqliteProvider                                    _sqliteProvider;
    private readonly IFileService                                       _fileService;
    private readonly BlobStoreOptions                                   _blobStoreOptions;
    /// <summary>
    /// Receives nearly every command; replies seen here are Done, Success, typed result objects, or
    /// Status.Failure.
    /// </summary>
    private readonly IActorRef                                          _databaseActor;
    /// <summary>
    /// Used only by FetchChunk to read a chunk's bytes from its container.
    /// </summary>
    private readonly IActorRef                                          _fetchChunkDispatcher;

    public SqliteBlobStorePersistence(
        IRequiredActor<DatabaseActor> databaseActor,
        IRequiredActor<FetchChunkDispatcherActor> fetchChunkDispatcherActor,
        ISqliteProvider sqliteProvider,
        IFileService fileService,
        BlobStoreOptions blobStoreOptions)
    {
        _sqliteProvider      = sqliteProvider;
        _fileService         = fileService;
        _blobStoreOptions    = blobStoreOptions;
        // The actor references are taken from the IRequiredActor wrappers once and reused for
        // every call.
        _databaseActor       = databaseActor.ActorRef;
        _fetchChunkDispatcher = fetchChunkDispatcherActor.ActorRef;
    }

    public async Task StoreChunks(
        IEnumerable<ByteChunk> chunks,
        bool increaseRefCount,
        bool verify,
        CancellationToken cancellationToken,
        IDbTransaction? transaction = null)
    {
        // Chunks are sent one at a time, and each Ask is awaited before the next, so stores follow
        // input order and the first failure or cancellation stops the rest; chunks already sent
        // are not undone here.
        foreach (var chunk in chunks)
        {
            // The HashOfHash already in ChunkInformation is used as is, unlike StoreChunkAsync,
            // which derives it from a plain hash.
            var storeChunk = new StoreChunk(
                chunk.ChunkInformation.HashOfHash,
                chunk.ChunkInformation.Length,
                chunk.Data.Memory,
                increaseRefCount,
                verify,
                transaction);
            await _databaseActor.Ask<Done>(storeChunk, cancellationToken);
        }
    }

    public Task StoreChunkAsync(
        string hash,
        ReadOnlyMemory<byte> data,
        long length,
        bool increaseRefCount,
        CancellationToken cancellationToken)
    {
        // The plain hash is converted to a hash-of-hash first; verification is always off and no
        // transaction is used on this path.
        var storeChunk = new StoreChunk(HashingTools.CreateHashOfHash(hash), length, data, increaseRefCount, false, null);
        return _databaseActor.Ask<Done>(storeChunk, cancellationToken);
    }

    public async Task<ByteChunk> FetchChunk(string hash, CancellationToken cancellationToken, short level = 0)
    {
        // Cancellation is checked only once here; the location lookup below takes no token, so
        // only the Ask honours it afterwards.
        cancellationToken.ThrowIfCancellationRequested();

        // The provider result has two cases: the first is a location to read, and any other case
        // throws ChunkNotFoundException carrying the hash and the requested level.
        return await _sqliteProvider
            .GetChunkLocation(hash)
            .Match(
                async chunkPosition =>
                {
                    var message = new FetchChunkDispatcherActor.FetchChunk(
                        chunkPosition.PartialPathToContainer,
                        chunkPosition.Offset,
                        chunkPosition.Length,
                        chunkPosition.ChunkLength,
                        hash);
                    
                    // The reply is asked for as object so that its actual type, matched below,
                    // decides whether data is returned or an exception is thrown.
                    var task = _fetchChunkDispatcher.Ask<object>(message, cancellationToken);
#pragma warning disable VSTHRD003
                    // Once the task is awaited it has completed, so reading Result below does not
                    // block.
                    await task;
#pragma warning restore VSTHRD003

                    // The level is not in the reply and is copied from the caller's argument; the
                    // length stored in ChunkInformation is the reply's PlainLength.
                    return task.Result switch
                    {
                        FetchedChunk response =>
                            new ByteChunk(response.Data, new ChunkInformation(hash, level, response.PlainLength)),
                        Status.Failure failure =>
                            throw failure.Cause,
                        _ =>
                            throw new InvalidOperationException("Unexpected response")
                    };
                },
                _ => throw new ChunkNotFoundException(hash, level));
    }


    /// <summary>
    /// Sent with Tell, so nothing is awaited: the method returns before the delete runs and any
    /// failure is not reported to the caller.
    /// </summary>
    public void DeleteChunk(string hash)
    {
        var message = new DeleteChunk(hash);

        _databaseActor.Tell(message);
    }

    public async Task DeleteChunkContainerAsync(string hashOfHash, CancellationToken cancellationToken = default)
    {
        // A null ChunkStorePath becomes empty, so container paths are then used relative to the
        // process's working directory.
        var basePath = _blobStoreOptions.ChunkStorePath ?? "";

        // Each location returned for the single hash-of-hash leads to its container file being
        // deleted; if several locations share one container, the delete is issued again for each.
        await foreach (var chunk in _sqliteProvider.GetChunkLocationsAsync([hashOfHash], cancellationToken))
        {
            // On Windows, a base of "C:\data" and a partial path "ab/cd.bin" combine to
            // "C:\data\ab\cd.bin", because the forward slashes are swapped for the platform
            // separator.
            var folder = Path.Combine(basePath, chunk.PartialPathToContainer).Replace('/', Path.DirectorySeparatorChar);

            _fileService.Delete(folder);
        }
    }

    /// <summary>
    /// Reads bytes straight from the container files, bypassing the dispatcher actor used by
    /// FetchChunk; chunks that fail to read are dropped, so fewer items than requested can come
    /// back, and their level is always -1.
    /// </summary>
    public async IAsyncEnumerable<ByteChunk> FetchChunks(
        IEnumerable<string> chunks,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var basePath = _blobStoreOptions.ChunkStorePath ?? "";

        await foreach (var chunkPosition in _sqliteProvider.GetChunkLocationsAsync(chunks, cancellationToken))
        {
            var path = Path.Combine(basePath, chunkPosition.PartialPathToContainer)
                           .Replace('/', Path.DirectorySeparatorChar);

            // A ByteChunk created before the try stays empty when the read or match throws, and
            // an empty one is not yielded.
            var chunk = new ByteChunk();

            try
            {
                // The file service returns a two-case result; its error case is rethrown inside
                // the try so the catch below swallows it like any other read failure.
                var task = await _fileService.GetChunkAsync(path, chunkPosition.Offset, chunkPosition.Length);
                var m = task
                    .Match(
                        buffer => buffer,
                        error => throw error);

                // The level is set to -1 because these location rows carry none; the length
                // recorded is the stored chunk length.
                chunk = new ByteChunk(m, new ChunkInformation(chunkPosition.Hash, -1, chunkPosition.ChunkLength));
            }
            catch
            {
                // Ends up not returning the chunk if it fails, which we want.
            }

            if (chunk.ChunkInformation.Hash is not null)
                yield return chunk;
        }
    }

    /// <summary>
    /// Hashes returned by the provider's existence check are yielded unchanged; only when verify is
    /// set are the remaining hashes also fetched, and those that fail are yielded with a leading
    /// '-', so callers can tell the two kinds apart.
    /// </summary>
    public async IAsyncEnumerable<string> ChunkExistsAsync(
        HashSet<string> hashes,
        bool verify,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (!verify)
        {
            await foreach (var hash in _sqliteProvider.CheckChunkExistenceAsync(hashes).WithCancellation(cancellationToken))
            {
                yield return hash;
            }

            yield break;
        }

        // The provider's results are gathered completely before anything is yielded, so the set is
        // whole when it is used to filter the hashes below.
        var dbMissingHashes = new HashSet<string>();

        await foreach (var hash in _sqliteProvider.CheckChunkExistenceAsync(hashes).WithCancellation(cancellationToken))
        {
            dbMissingHashes.Add(hash);
        }

        foreach (var hash in dbMissingHashes)
        {
            yield return hash;
        }

        // Filter out the hashes so we check only ones that are in the db.
        var hashesToCheckFile = hashes.Where(h => !dbMissingHashes.Contains(h)).ToArray();

        // Every input hash was already reported by the provider check, so no chunks need to be
        // fetched.
        if (hashesToCheckFile.Length == 0)
        {
            yield break;
        }

        await foreach (var hash in CheckChunkExistenceAndVerifyAsync(hashesToCheckFile, cancellationToken)
                           .ConfigureAwait(false))
        {
            yield return hash;
        }
    }

    /// <summary>
    /// Fetches each hash through FetchChunk with up to ProcessorCount running at once, and counts
    /// any exception as a missing chunk; results are yielded only after all fetches finish, in no
    /// fixed order.
    /// </summary>
    private async IAsyncEnumerable<string> CheckChunkExistenceAndVerifyAsync(string[] hashes,
                                                                             [EnumeratorCancellation]
                                                                             CancellationToken cancellationToken)
    {
        // A ConcurrentBag is used because the parallel bodies add to it from several threads at
        // once.
        var missingChunks = new ConcurrentBag<string>();       
        // If the token is cancelled, Parallel.ForEachAsync throws instead of finishing, so nothing
        // from this batch is yielded.
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount,
            CancellationToken = cancellationToken,
        };

        // For each of the found hashes, we need to verify that they can be found on disk as well
        await Parallel.ForEachAsync(hashes, parallelOptions, async (hash, ct) =>
            {
                try
                {
                    // The fetched data is thrown away; only whether the fetch throws matters, so
                    // each check reads the whole chunk.
                    await FetchChunk(hash, ct);
                }
                catch
                {
                    // A hash "abc" that cannot be fetched is reported as "-abc".
                    missingChunks.Add($"-{hash}");
                }
            });

        foreach (var missingChunk in missingChunks)
        {
            yield return missingChunk;
        }
    }

    public async Task StoreTopHashAsync(
        Guid                topHashId,
        short               level,
        string              hash,
        long                totalLength,
        IDbTransaction?     transaction       = null,
        CancellationToken   cancellationToken = default)
    {
        // The transaction, if given, travels inside the message so the actor can run the insert
        // within it.
        var storeTopHash = new StoreTopHash(topHashId, level, hash, totalLength, transaction);

        await _databaseActor.Ask<Done>(storeTopHash, cancellationToken);
    }

    public Task<OneOf<BlobInformation, NotFound>> GetBlobInformationAsync(
        Guid blobStoreId,
        CancellationToken cancellationToken)
    {
        // The lookup runs synchronously on the caller's thread and the token is not used; the
        // finished result is wrapped in a completed task.
        var fetchTopKeyResult = _sqliteProvider.FetchTopKey(blobStoreId);

        OneOf<BlobInformation, NotFound> result;

        if (fetchTopKeyResult.TryPickT0(out var value, out var notFound))
        {
            result = new BlobInformation(
                blobStoreId,
                value.BlobKey,
                value.BlobLevel,
                value.AssumedLength ?? 0);
        }
        else
        {
            result = notFound;
        }

        return Task.FromResult(result);
    }

    public async Task<ChunkInfo[]> GetChunkInformationAsync(
        IEnumerable<string> hashes,
        CancellationToken cancellationToken = default)
    {
        // The hashes are materialized into an ImmutableArray so the message holds a fixed
        // snapshot, not a lazy sequence enumerated later.
        var message = new FetchChunkInformation(hashes.ToImmutableArray());

        return await _databaseActor.Ask<ChunkInfo[]>(message, cancellationToken);
    }

    public async Task AdjustRefCountAsync(
        IAsyncEnumerable<string> hashes,
        short count,
        IDbTransaction? transaction = null,
        CancellationToken cancellationToken = default)
    {
        // Shared across all batches, so a hash that appears several times anywhere in the stream
        // is adjusted only once per call.
        var alreadySent = new HashSet<string>();

        // Each group from Grouped(128) becomes one message to the actor, and the token is applied
        // to the stream's enumeration.
        var chunked = hashes.Grouped(128).WithCancellation(cancellationToken);

        await foreach (var batch in chunked)
        {
            // HashSet.Add returns false for a hash already seen, which filters it out; a batch
            // made only of repeats still sends a message with an empty array.
            var distinctHashes = batch.Where(hash => alreadySent.Add(hash))
                                        .ToArray();

            var message   = new AdjustRefCount(distinctHashes, count, transaction);
            // Each batch is awaited before the next is read, so a failure stops the remaining
            // batches and the ones already sent are not reverted here.
            var result    = await _databaseActor.Ask(message, cancellationToken);

            if (result is Done)
                continue;

            if (result is Status.Failure failure)
                throw failure.Cause;

            throw new InvalidOperationException("Unexpected response");
        }
    }

    /// <summary>
    /// The whole list comes back in one reply before anything is yielded, and only each entry's
    /// ExternalKey is kept.
    /// </summary>
    public async IAsyncEnumerable<TopKeyExternalKey> GetAllTopKeyInformationAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var message = new Actors.Commands.FetchAllTopKeyInformation();

        var topKeyInformation = await _databaseActor.Ask<object>(message, cancellationToken);

        var topKeyInformationDtos = topKeyInformation switch
        {
            Actors.Responses.FetchAllTopKeyInformation response    => response.TopKeyInformationDtos,
            Status.Failure failure                                 => throw failure.Cause,
            _                                                      => throw new InvalidOperationException("Unexpected response")
        };

        foreach (var topKeyInformationDto in topKeyInformationDtos)
        {
            yield return new TopKeyExternalKey(topKeyInformationDto.ExternalKey);
        }
    }

    public async Task<int> SetNonMaintenanceChunksRefCountToAsync(int refCount, CancellationToken cancellationToken)
    {
        var message   = new SetNonMaintenanceChunksRefCountTo(refCount);
        // The result is the NumberOfRowsAffected from the Success reply.
        var response  = await _databaseActor.Ask<object>(message, cancellationToken);

        return response switch
        {
            Success s    => s.NumberOfRowsAffected,
            Status.Failure f  => throw f.Cause,
            _                => throw new InvalidOperationException("Unexpected response")
        };
    }

    /// <summary>
    /// The row counts of all batches are summed; batches are sent in order, and a failing batch
    /// throws, so the counts of earlier batches are not returned.
    /// </summary>
    public async Task<int> IncrementMaintenanceChunksRefCountByAsync(IAsyncEnumerable<IEnumerable<string>> hashes, int changeAmount, CancellationToken cancellationToken)
    {
        var totalCount = 0;
        // The outer sequence is enumerated without the cancellation token; only each Ask receives
        // it.
        await foreach (var chunk in hashes)
        {
            var message = new IncrementMaintenanceChunksRefCountBy(chunk, changeAmount);
            var response = await _databaseActor.Ask<object>(message, cancellationToken);

            totalCount += response switch
            {
                Success s => s.NumberOfRowsAffected,
                Status.Failure f => throw f.Cause,
                _ => throw new InvalidOperationException("Unexpected response")
            };
        }
        return totalCount;
    }

    public async Task<int> UpdateMaintenanceChunkRefCountBackToNormalAsync(int maintenanceChunkRefCount, CancellationToken cancellationToken)
    {
        var message = new UpdateMaintenanceChunkRefCountBackToNormal(maintenanceChunkRefCount);
        // Returns the affected row count taken from the Success reply.
        var response = await _databaseActor.Ask<object>(message, cancellationToken);

        return response switch
        {
            Success s => s.NumberOfRowsAffected,
            Status.Failure f => throw f.Cause,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }

    public async Task<int> DeleteMaintenanceChunkRefCountAsync(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken)
    {
        var message = new DeleteMaintenanceChunkRefCount(lessEqualDeleteTimeFilter);
        // The time filter is passed through unchanged; the reply's row count is returned.
        var response = await _databaseActor.Ask<object>(message, cancellationToken);

        return response switch
        {
            Success s => s.NumberOfRowsAffected,
            Status.Failure f => throw f.Cause,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }

    public async Task<int> RemoveZeroRefCountChunksAsync(bool force, DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken)
    {
        var message = new RemoveZeroRefCountChunks(force, lessEqualDeleteTimeFilter);
        // The force flag and time filter go to the actor unchanged, and the number of affected
        // rows is returned.
        var response = await _databaseActor.Ask<object>(message, cancellationToken);

        return response switch
        {
            Success s => s.NumberOfRowsAffected,
            Status.Failure f => throw f.Cause,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }

    public async Task<int> RemoveOneContainerWithZeroRefCountChunksAsync(bool force, DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken)
    {
        var message = new RemoveOneContainerWithZeroRefCountChunks(force, lessEqualDeleteTimeFilter);
        // Same message shape as RemoveZeroRefCountChunks but a different command type, again
        // returning the affected row count.
        var response = await _databaseActor.Ask<object>(message, cancellationToken);

        return response switch
        {
            Success s => s.NumberOfRowsAffected,
            Status.Failure f => throw f.Cause,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }

    public async Task<int> SetTopKeyDeleteTimeAsync(Guid[] blobStoreFileIdsFilter, DateTime? greaterThanDeleteDateFilter, DateTime? newDeleteDate, CancellationToken cancellationToken)
    {
        // Null filters and a null new delete date are passed to the actor as they are.
        var message = new SetTopKeyDeleteTime(blobStoreFileIdsFilter, greaterThanDeleteDateFilter, newDeleteDate);
        var response = await _databaseActor.Ask<object>(message, cancellationToken);

        return response switch
        {
            Success s => s.NumberOfRowsAffected,
            Status.Failure f => throw f.Cause,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }

    public async IAsyncEnumerable<BlobInfoEx> ListBlobs(int count, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var message = new ListBlobs(count);
        // The count is passed to the actor, and the whole reply array is buffered before the first
        // item is yielded.
        var response = await _databaseActor.Ask<object>(message, cancellationToken);

        var result = response switch
        {
            BlobInfoEx[] blobs => blobs,
            Status.Failure f => throw f.Cause,
            _ => throw new InvalidOperationException("Unexpected response")
        };

        foreach (var item in result)
        {
           yield return item;
        }
    }

    public async Task<int> DeleteTopKeyAsync(Guid blobStoreId, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        // The optional transaction is carried in the message, as with the other write commands.
        var message = new DeleteTopKey(blobStoreId, transaction);
        var response = await _databaseActor.Ask<object>(message, cancellationToken);

        return response switch
        {
            Success s => s.NumberOfRowsAffected,
            Status.Failure f => throw f.Cause,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }

    public async Task<int> DeleteTopKeysAsync(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken)
    {
        var message = new DeleteTopKeys(lessEqualDeleteTimeFilter);
        // Returns the number of rows the actor reports as affected.
        var response = await _databaseActor.Ask<object>(message, cancellationToken);

        return response switch
        {
            Success s => s.NumberOfRowsAffected,
            Status.Failure f => throw f.Cause,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }

    public async Task<int> SetDeleteTimeOfZeroRefCountChunksAsync(DateTime newDeleteTime, CancellationToken cancellationToken)
    {
        var message = new SetDeleteTimeOfZeroRefCountChunks(newDeleteTime);
        // Returns the number of rows whose delete time the actor reports as changed.
        var response = await _databaseActor.Ask<object>(message, cancellationToken);

        return response switch
        {
            Success s => s.NumberOfRowsAffected,
            Status.Failure f => throw f.Cause,
            _ => throw new InvalidOperationException("Unexpected response")
        };
    }

    public async Task<int> RemoveUnusedBlobFilesAsync(CancellationToken cancellationToken)
    {
        var message  = new RemoveUnusedBlobFiles();
        var response = await _databaseActor.Ask<object>(message, cancellationToken);

        // Unlike the row-count methods, this reply is a RemovedUnusedBlobFiles carrying
        // FilesRemovedCount.
        return response switch
        {
            RemovedUnusedBlobFiles res  => res.FilesRemovedCount,
            Status.Failure f            => throw f.Cause,
            _                           => throw new InvalidOperationException("Unexpected response from DatabaseActor")
        };
    }

    public async Task<IDbTransaction> BeginTransaction(CancellationToken cancellationToken = default)
    {
        var message = new BeginTransaction();

        // The reply is the transaction object itself; it must later be passed to CommitTransaction
        // or RollbackTransaction on this class.
        var result = await _databaseActor.Ask<object>(message, cancellationToken);

        // An unknown reply raises a plain Exception here, not the InvalidOperationException used
        // by the other methods.
        return result switch
        {
            IDbTransaction transaction => transaction,
            Status.Failure error => throw error.Cause,
            _ => throw new Exception("Unknown error")
        };
    }

    public async Task CommitTransaction(IDbTransaction transaction, CancellationToken cancellationToken = default)
    {
        var message = new CommitTransaction(transaction);

        var maybeError = await _databaseActor.Ask<object>(message, cancellationToken);

        // Any reply other than Status.Failure counts as a successful commit.
        if (maybeError is Status.Failure error)
        {
            throw error.Cause;
        }
    }

    public async Task RollbackTransaction(IDbTransaction transaction, CancellationToken cancellationToken = default)
    {
        var message = new RollbackTransaction(transaction);

        var maybeError = await _databaseActor.Ask<object>(message, cancellationToken);

        // As with commit, only a Status.Failure reply is treated as an error.
        if (maybeError is Status.Failure error)
        {
            throw error.Cause;
        }
    }
}
