/*
 * Acts as the single actor front for the SQLite chunk store: each command is answered by calling
 * the provider and replying with Done, a result object or a Status.Failure. New chunk data is
 * handed to a child dispatcher actor, which replies with ChunkStored or ChunkStoreFailed; only
 * then are the chunk's rows written and the original caller answered. Two pieces of state track
 * containers still being written: the dispatcher's current container and the containers touched by
 * each open transaction. The cleanup handlers read both and skip those containers. Zero-refcount
 * chunks are removed by copying their container without them, shifting stored offsets and
 * re-pointing rows to the new file.
 */
using System.Collections.Concurrent;
using System.Data;
using Akka;
using Akka.Actor;
using Akka.DependencyInjection;
using Akka.Event;
using Garrato.BlobStore;
using Garrato.BlobStore.Actors;
using Garrato.BlobStore.Configuration;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using Garrato.BlobStore.Persistence.Sqlite.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Garrato.BlobStore.Persistence.Sqlite.Actors;

public sealed class DatabaseActor : ReceiveActor
{
    private readonly ILoggingAdapter _logger = Context.GetLogger();
    private readonly IServiceScope _scope;

    /// <summary>
    /// Container paths written under each open transaction; an entry is added on ChunkStored and
    /// removed on commit or rollback, so cleanup leaves those files alone meanwhile.
    /// </summary>
    private readonly ConcurrentDictionary<IDbTransaction, ConcurrentBag<string>>
        _activeContainersByTransaction = new();
    private readonly IFileService _fileService;
    private readonly BlobStoreOptions _configuration;
    private readonly ISqliteProvider _dbProvider;
    private readonly IActorRef _storeChunkDispatcher;
    /// <summary>
    /// Database-style partial path of the container the dispatcher currently writes to, or null
    /// until the dispatcher first reports ActiveContainerChanged.
    /// </summary>
    private string? _activeDispatcherContainerPath;

    public DatabaseActor(IServiceProvider serviceProvider, IActorFactory actorFactory, IFileService fileService)
    {
        // The scope lives as long as the actor and is disposed in PostStop, so services resolved
        // from it, such as the SQLite provider, share that lifetime.
        _scope = serviceProvider.CreateScope();

        _fileService = fileService;
        _configuration = serviceProvider.GetRequiredService<BlobStoreOptions>();
        // Created as a child of this actor, so it stops with it; its ChunkStored, ChunkStoreFailed
        // and ActiveContainerChanged messages come back to Self.
        _storeChunkDispatcher = actorFactory.CreateActor<StoreChunkDispatcherActor>(Context, "store-chunk-dispatcher");
        // Resolved from the actor's own scope rather than the root provider, unlike the options
        // above.
        _dbProvider = _scope.ServiceProvider.GetRequiredService<ISqliteProvider>();

        // StoreChunk is answered later: the two messages after it close the round trip through the
        // dispatcher and reply to the stored origin.
        Receive<Commands.StoreChunk>(HandleStoreChunk);
        Receive<ChunkContainerActor.ChunkStored>(HandleChunkStored);
        Receive<ChunkContainerActor.ChunkStoreFailed>(HandleChunkStoreFailed);

        Receive<Commands.DeleteChunk>(HandleDeleteChunk);
        Receive<Commands.StoreTopHash>(HandleStoreTopHash);
        Receive<Commands.CheckChunkExistence>(HandleCheckChunkExistence);
        Receive<Commands.FetchChunkInformation>(HandleFetchChunkInformation);
        Receive<Commands.AdjustRefCount>(HandleIncrementRefCount);

        Receive<Commands.FetchAllTopKeyInformation>(HandleFetchAllTopKeyInformation);

        Receive<Commands.SetNonMaintenanceChunksRefCountTo>(HandleSetNonMaintenanceChunksRefCountTo);
        Receive<Commands.IncrementMaintenanceChunksRefCountBy>(HandleIncrementMaintenanceChunksRefCountBy);
        Receive<Commands.UpdateMaintenanceChunkRefCountBackToNormal>(HandleUpdateMaintenanceChunkRefCountBackToNormal);
        Receive<Commands.DeleteMaintenanceChunkRefCount>(HandleDeleteMaintenanceChunkRefCount);
        // Only these two handlers await (the dispatcher Ask inside TruncateChunk), so they are
        // registered with ReceiveAsync.
        ReceiveAsync<Commands.RemoveZeroRefCountChunks>(HandleRemoveZeroRefCountChunks);
        ReceiveAsync<Commands.RemoveOneContainerWithZeroRefCountChunks>(HandleRemoveOneContainerWithZeroRefCountChunks);

        Receive<Commands.SetTopKeyDeleteTime>(HandleSetTopKeyDeleteTime);
        Receive<Commands.ListBlobs>(HandleListBlobs);
        Receive<Commands.DeleteTopKeys>(HandleDeleteTopKeys);
        Receive<Commands.DeleteTopKey>(HandleDeleteTopKey);
        Receive<Commands.SetDeleteTimeOfZeroRefCountChunks>(HandleSetDeleteTimeOfZeroRefCountChunks);

        Receive<Commands.RemoveUnusedBlobFiles>(HandleRemoveUnusedBlobFiles);

        Receive<Commands.BeginTransaction>(HandleBeginTransaction);
        Receive<Commands.CommitTransaction>(HandleCommitTransaction);
        Receive<Commands.RollbackTransaction>(HandleRollbackTransaction);
        Receive<Commands.GetActiveContainerFilePaths>(HandleGetActiveContainerFilePaths);
        Receive<StoreChunkDispatcherActor.ActiveContainerChanged>(HandleActiveContainerChanged);
    }


    /// <summary>
    /// Applies the same Count to every hash in the list within the caller's transaction, then
    /// replies Done; any provider exception goes back as Status.Failure.
    /// </summary>
    private void HandleIncrementRefCount(Commands.AdjustRefCount command)
    {
        try
        {
            _dbProvider.AdjustRefCount(command.Hashes, command.Count, command.Transaction);
            Sender.Tell(Done.Instance);
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    /// <summary>
    /// Disposing the scope disposes the scoped provider with it, so it runs when the actor stops.
    /// </summary>
    protected override void PostStop()
    {
        _scope.Dispose();
    }

    private void HandleListBlobs(Commands.ListBlobs command)
    {
        try
        {
            var result = _dbProvider.ListBlobs(command.Count)
                .Select(i =>
                {
                    // ExternalKey is read as the raw bytes of a Guid and returned in its standard
                    // string form.
                    var externalId = new Guid(i.ExternalKey).ToString();
                    var blobKey = i.BlobKey;
                    var blobLevel = (int)i.BlobLevel;
                    var lastAccessTime = DateTimeOffsetUtilities.Parse(i.LastAccessTime);
                    // A missing delete time stays null instead of being parsed, so blobs without a
                    // scheduled deletion report no delete time.
                    DateTimeOffset? deleteTime = i.DeleteTime != null ? DateTimeOffsetUtilities.Parse(i.DeleteTime) : null;
                    var assumedLength = (int)i.AssumedLength;

                    return new BlobInfoEx(externalId, blobKey, blobLevel, lastAccessTime, deleteTime, assumedLength);
                }).ToArray();
            Sender.Tell(result);
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
            _logger.Error(ex, "Failed to list blobs");
        }
    }

    /// <summary>
    /// The reply depends on the case: a chunk whose file is present is answered here, while new,
    /// flagged or re-stored chunks are answered from HandleChunkStored or HandleChunkStoreFailed.
    /// </summary>
    private void HandleStoreChunk(Commands.StoreChunk command)
    {
        var originalHash = command.Hash;

        // If we are forced to handle a flagged hash, we will not allow it to resolve into an already existing chunk,
        // instead we will store it anew.
        if (HashingTools.IsFlaggedHash(originalHash))
        {
            // Sender is captured into the message as the origin because the final reply is sent
            // from a later handler, where Sender is the container actor.
            var flaggedStoreChunk = new ChunkContainerActor.StoreChunk(
                originalHash,
                command.Length,
                command.Data,
                Sender,
                Self,
                command.IncreaseRefCount,
                command.Transaction);
            _storeChunkDispatcher.Tell(flaggedStoreChunk);
            return;
        }

        var hash = HashingTools.IsFlaggedHash(originalHash) ? originalHash[1..] : originalHash;
        try
        {
        var existingChunk = _dbProvider.GetChunkLocation(hash);
        // The first branch runs when a location row was found, the second when none was.
        existingChunk.Switch(chunkLocation =>
        {
            // Verify that the data file actually exists. If it doesn't, the DB entry
            // is stale (e.g. an orphaned entry from a previous operation) and we
            // must store the chunk anew rather than referencing a non-existent location.
            var existingFilePath = Path.Combine(_configuration.ChunkStorePath ?? "", chunkLocation.PartialPathToContainer).Replace('/', Path.DirectorySeparatorChar);
            // The configured store path (empty if null) is joined with the stored partial path,
            // and '/' is turned into the platform separator, before checking the file.
            if (_fileService.FileExists(existingFilePath))
            {
                // An existing chunk only gains a reference when the caller asks for it; either way
                // the caller gets Done without new data being written.
                if (command.IncreaseRefCount)
                {
                    _dbProvider.AdjustRefCount(new[] { hash }, 1, command.Transaction);
                }

                Sender.Tell(Done.Instance);
            }
            else
            {
                _logger.Warning(
                    "Chunk {Hash} exists in DB but data file {Path} is missing. Re-storing chunk.",
                    hash, existingFilePath);

                // Fall through to store the chunk fresh
                originalHash = "-" + hash;
                // The hash is sent with a leading '-' so this stale entry is stored anew, the same
                // way as the flagged case above.
                var recoverCommand = new ChunkContainerActor.StoreChunk(
                    originalHash,
                    command.Length,
                    command.Data,
                    Sender,
                    Self,
                    command.IncreaseRefCount,
                    command.Transaction);
                _storeChunkDispatcher.Tell(recoverCommand);
            }
        }, _ =>
        {
            // No row exists, so the original hash is sent on unchanged and the dispatcher writes
            // the chunk.
            var storeCommand = new ChunkContainerActor.StoreChunk(
                originalHash,
                command.Length,
                command.Data,
                Sender,
                Self,
                command.IncreaseRefCount,
                command.Transaction);
            _storeChunkDispatcher.Tell(storeCommand);
        });
        }
        catch (Exception ex)
        {
            // Only the lookup and refcount step can throw here; storage failures arrive later as
            // ChunkStoreFailed.
            Sender.Tell(new Status.Failure(ex));
            _logger.Error(ex, "Failed to store chunk {Hash}", hash);
        }
    }

    private void HandleDeleteChunk(Commands.DeleteChunk command)
    {
        _dbProvider.DeleteChunk(command.Hash);
    }

    /// <summary>
    /// Runs after the dispatcher has written the bytes: it records the chunk's container, position
    /// and lengths, then answers the origin captured in HandleStoreChunk.
    /// </summary>
    private void HandleChunkStored(ChunkContainerActor.ChunkStored command)
    {
        try
        {
            _dbProvider.StoreChunk(
                command.Hash,
                command.ContainerPath,
                command.Position,
                command.StoreLength,
                command.PlainLength,
                command.IncreaseRefCount,
                command.Transaction);

            // Chunks stored outside a transaction are not tracked; a transaction's container is
            // kept as active until that transaction is committed or rolled back.
            if (command.Transaction != null)
            {
                _activeContainersByTransaction.AddOrUpdate(
                    command.Transaction,
                    _ => new ConcurrentBag<string> { command.ContainerPath },
                    (_, bag) =>
                    {
                        bag.Add(command.ContainerPath);
                        return bag;
                    });
            }

            command.Origin.Tell(Done.Instance);
        }
        catch (Exception ex)
        {
            command.Origin.Tell(new Status.Failure(ex));
            _logger.Error(ex, "Failed to store chunk {Hash}", command.Hash);
        }
    }

    private void HandleChunkStoreFailed(ChunkContainerActor.ChunkStoreFailed command)
    {
        // The failure carries only the hash, so the origin's Ask fails with a generic exception.
        command.Origin.Tell(new Status.Failure(new Exception("Failed to store chunk " + command.Hash)));
    }

    private void HandleStoreTopHash(Commands.StoreTopHash command)
    {
        try
        {
            _dbProvider.StoreTopKey(command.TopHashId, command.Hash, command.Level, command.TotalLength, command.transaction);
            Sender.Tell(Done.Instance);
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleCheckChunkExistence(Commands.CheckChunkExistence command)
    {
        try
        {
            var existingChunks = _dbProvider.CheckChunkExistence(command.Hashes);
            Sender.Tell(new Commands.CheckChunkExistenceResult(existingChunks));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleFetchChunkInformation(Commands.FetchChunkInformation commands)
    {
        try
        {
            var chunkInfo = _dbProvider.FetchChunkInformation(commands.Hashes);
            Sender.Tell(chunkInfo);
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleFetchAllTopKeyInformation(Commands.FetchAllTopKeyInformation command)
    {
        try
        {
            var chunkInfo = _dbProvider.FetchAllTopKey();
            Sender.Tell(new Responses.FetchAllTopKeyInformation(chunkInfo));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleSetNonMaintenanceChunksRefCountTo(Commands.SetNonMaintenanceChunksRefCountTo command)
    {
        try
        {
            // Responses.Success wraps whatever count the provider returns; the later maintenance
            // handlers follow the same pattern.
            var count = _dbProvider.SetNonMaintenanceChunksRefCountTo(command.RefCount);
            Sender.Tell(new Responses.Success(count));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleIncrementMaintenanceChunksRefCountBy(Commands.IncrementMaintenanceChunksRefCountBy command)
    {
        try
        {
            var count = _dbProvider.IncrementMaintenanceChunksRefCountBy(command.BlobKeys, command.ChangeAmount);
            Sender.Tell(new Responses.Success(count));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleUpdateMaintenanceChunkRefCountBackToNormal(Commands.UpdateMaintenanceChunkRefCountBackToNormal command)
    {
        try
        {
            var count = _dbProvider.UpdateMaintenanceChunkRefCountBackToNormal(command.MaintenanceChunkRefCount);
            Sender.Tell(new Responses.Success(count));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleDeleteMaintenanceChunkRefCount(Commands.DeleteMaintenanceChunkRefCount command)
    {
        try
        {
            var count = _dbProvider.DeleteMaintenanceChunkRefCount(command.LessEqualDeleteTimeFilter);
            Sender.Tell(new Responses.Success(count));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    /// <summary>
    /// Truncates every container holding expired zero-refcount chunks, one after another, and
    /// replies with the sum of the chunk counts the truncations report.
    /// </summary>
    private async Task HandleRemoveZeroRefCountChunks(Commands.RemoveZeroRefCountChunks command)
    {
        try
        {
            // Taken before the query so containers still being written or held by open
            // transactions are skipped.
            var activeContainerFilePaths = GetActiveContainerFilePaths();
            // A chunk is dropped when any active path ends with its partial container path,
            // compared case-insensitively; the rest are grouped so each container file is
            // truncated once.
            var groupedZeroRefdbChunks = _dbProvider.GetZeroRefCountExpiredDeleteTimeChunks(command.Force, command.LessEqualDeleteTimeFilter)
                .Where(c => !activeContainerFilePaths.Any(f => f.EndsWith(c.PartialPathToContainer, StringComparison.OrdinalIgnoreCase)))
                .GroupBy(c => c.PartialPathToContainer)
                .ToDictionary(c => c.Key, c => c.ToList());

            var removedChunks = 0;

            foreach (var (value, index) in groupedZeroRefdbChunks.Keys.Select((value, index) => (value, index)))
            {
                _logger.Info($"Truncating ({index + 1} of {groupedZeroRefdbChunks.Count}) chunk file path:{value} with known {groupedZeroRefdbChunks[value].Count} zero refcount chunks.");
                // Containers are awaited one by one, so only one copy-and-rewrite runs at a time.
                removedChunks += await TruncateChunk(value, groupedZeroRefdbChunks[value]);
            }

            Sender.Tell(new Responses.Success(removedChunks));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    /// <summary>
    /// Passes a third argument of 1 to the query, then tries containers in turn and stops at the
    /// first truncation that reports removed chunks.
    /// </summary>
    private async Task HandleRemoveOneContainerWithZeroRefCountChunks(Commands.RemoveOneContainerWithZeroRefCountChunks command)
    {
        try
        {
            var activeContainerFilePaths = GetActiveContainerFilePaths();
            var groupedZeroRefdbChunks = _dbProvider.GetZeroRefCountExpiredDeleteTimeChunks(command.Force, command.LessEqualDeleteTimeFilter, 1)
                .Where(c => !activeContainerFilePaths.Any(f => f.EndsWith(c.PartialPathToContainer, StringComparison.OrdinalIgnoreCase)))
                .GroupBy(c => c.PartialPathToContainer)
                .ToDictionary(c => c.Key, c => c.ToList());

            var removedChunks = 0;

            foreach (var (value, index) in groupedZeroRefdbChunks.Keys.Select((value, index) => (value, index)))
            {
                _logger.Info($"Truncating one chunk file path:{value} with known {groupedZeroRefdbChunks[value].Count} zero refcount chunks.");
                // Assigned rather than added, so the reply holds the count from the container that
                // succeeded, or 0 if none did.
                removedChunks = await TruncateChunk(value, groupedZeroRefdbChunks[value]);
                // Try only one file until we remove anything. zero ref count chunks could be left overlapping partially between two files
                // and we are not able to truncate one of them properly, so we have to retry with all of them until defragmentation happens between file(s).
                if (removedChunks > 0)
                {
                    break;
                }
            }

            Sender.Tell(new Responses.Success(removedChunks));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    /// <summary>
    /// Returns the number of zero-refcount chunks it dealt with, or 0 when it gives up. There are
    /// three paths: the file is missing (only rows are removed), the container is fully expired
    /// (rows and file removed), or the file is rewritten without the dead chunks.
    /// </summary>
    private async Task<int> TruncateChunk(string partialOriginalFilePath,
        List<ChunkPositionDto> zeroRefChunks)
    {
        // All chunks in the group share one container, so the first one's flag stands for the
        // file; an empty list counts as not fully expired.
        var isFullyExpired = zeroRefChunks.FirstOrDefault()?.IsContainerFullyExpired ?? false;

        // The dispatcher owns the path layout, so it is asked to turn the partial path into the
        // full file path and its database form.
        var originalChunkFilePaths = await _storeChunkDispatcher.Ask<StoreChunkDispatcherActor.ChunkFilePaths>(new StoreChunkDispatcherActor.ConvertPartialToFullChunkFilePath(partialOriginalFilePath));

        // With no file left there is nothing to copy; the rows are removed with a false flag and
        // all chunks are counted as removed.
        if (!_fileService.FileExists(originalChunkFilePaths.FilePath))
        {
            _dbProvider.DeleteZeroRefCountChunksWithPartialPathToContainerEqualTo(partialOriginalFilePath, false);
            return zeroRefChunks.Count;
        }
        if (isFullyExpired)
        {
            _logger.Info($"Container fully expired, deleting entire file: {partialOriginalFilePath}");
            _dbProvider.DeleteZeroRefCountChunksWithPartialPathToContainerEqualTo(partialOriginalFilePath, true);
            _fileService.Delete(originalChunkFilePaths.FilePath);
            return zeroRefChunks.Count;
        }
        // The rewrite goes to a freshly generated container path instead of editing the file in
        // place.
        var newChunkFilePaths = await _storeChunkDispatcher.Ask<StoreChunkDispatcherActor.ChunkFilePaths>(new StoreChunkDispatcherActor.GenerateChunkFilepath());

        var fileFreeSpace = _fileService.CheckAvailableFreeSpace(newChunkFilePaths.FilePath);
        // The rewrite is skipped, reporting 0, when free space at the target is at or below
        // 209715200 bytes.
        if (fileFreeSpace <= 209715200L)
        {
            _logger.Warning($"Not enough free space to truncate chunks located in {originalChunkFilePaths}, aborting.");
            return 0;
        }

        try
        {
            var index = 0;

            _fileService.EnsureFolderExists(newChunkFilePaths.FilePath);
            // The new file is written before any database change, so if this throws the original
            // file and rows are left as they were.
            _fileService.CopyWithoutParts(originalChunkFilePaths.FilePath, newChunkFilePaths.FilePath, zeroRefChunks);
            // Offset shifts and the path switch are committed together, so rows never point at the
            // new file with old offsets.
            using (var transaction = _dbProvider.BeginTransaction())
            {
                var lastLogTime = DateTime.MinValue;
                var subtractLength = 0;
                // Adjacent dead chunks are merged into runs, ordered by offset.
                var orderedChunks = OrderAndPackContinuousChunks(zeroRefChunks).ToArray();

                for (var i = 0; i < orderedChunks.Length; i++)
                {
                    var chunk = orderedChunks[i];
                    // Each run's range ends where the next run starts, and the last range is
                    // open-ended. Example: runs (100,80) and (300,20) give range 100 to 300 with
                    // 80 removed, then 300 to long.MaxValue with 100 removed.
                    var chunkEnd = i + 1 < orderedChunks.Length ? orderedChunks[i + 1].Offset : long.MaxValue;

                    subtractLength += chunk.Length;

                    // subtractLength is cumulative, so each range gets the total number of bytes
                    // removed at or before its start.
                    _dbProvider.DecreaseChunkOffset(transaction, originalChunkFilePaths.PartialDbPath, chunk.Offset, chunkEnd, subtractLength);


                    // Progress is logged at most about every 5 seconds, plus once for the final
                    // run.
                    if ((DateTime.UtcNow - lastLogTime).TotalSeconds > 5 || i == orderedChunks.Length - 1)
                    {
                        _logger.Info($"Decreasing db chunk offsets ({index + 1} of {orderedChunks.Length}) for:{partialOriginalFilePath}");
                        lastLogTime = DateTime.UtcNow;
                    }
                    index++;
                }

                _dbProvider.UpdateChunkPartialPathToContainer(transaction, partialOriginalFilePath, newChunkFilePaths.PartialDbPath);
                _dbProvider.CommitTransaction(transaction);
            }

            // The original file is deleted only after the commit; then the zero-refcount rows, now
            // under the new path, are removed.
            _fileService.Delete(originalChunkFilePaths.FilePath);
            _dbProvider.DeleteZeroRefCountChunksWithPartialPathToContainerEqualTo(newChunkFilePaths.PartialDbPath, false);

            return zeroRefChunks.Count;
        }
        catch (Exception ex)
        {
            // Exceptions during the rewrite are logged and reported as 0 removed rather than
            // failing the whole cleanup command.
            _logger.Warning(ex, $"Truncation of chunks file '{partialOriginalFilePath}' aborted due to unhandled exception.");
            return 0;
        }
    }

    /// <summary>
    /// Lazily sorts chunks by offset and merges each one that starts exactly where the previous run
    /// ends. Example: (100,50),(150,30),(300,20) yields (100,80),(300,20). Empty input yields
    /// nothing.
    /// </summary>
    private IEnumerable<ChunkPositionDto> OrderAndPackContinuousChunks(IEnumerable<ChunkPositionDto> zeroRefChunks)
    {
        ChunkPosition? chunk = null;

        // The sort is required: merging only compares each chunk with the run just before it.
        foreach (var nextChunk in zeroRefChunks.OrderBy(c => c.Offset))
        {
            if (chunk == null)
            {
                chunk = new ChunkPosition { Offset = nextChunk.Offset, Length = nextChunk.Length };
                continue;
            }

            // If contiguous, merge
            if (nextChunk.Offset == chunk.Offset + chunk.Length)
            {
                // The run is extended in place, which is why the mutable ChunkPosition class is
                // used as the accumulator.
                chunk.Length += nextChunk.Length;
            }
            else
            {
                // If not contiguous, return current merged chunk and start a new one
                yield return new ChunkPositionDto { Offset = chunk.Offset, Length = chunk.Length };
                // A gap closes the current run, which is yielded above, and the current chunk
                // starts a new one.
                chunk = new ChunkPosition { Offset = nextChunk.Offset, Length = nextChunk.Length };
            }
        }

        // Return the final merged chunk
        if (chunk != null)
        {
            // The loop yields a run only when a gap follows it, so the last run is yielded here.
            yield return new ChunkPositionDto { Offset = chunk.Offset, Length = chunk.Length };
        }
    }

    /// <summary>
    /// Mutable accumulator for the run being built in OrderAndPackContinuousChunks; Length is an
    /// int, so merged runs must fit in int.
    /// </summary>
    private class ChunkPosition
    {
        public long Offset { get; set; }
        public int Length { get; set; }
    }

    private void HandleSetTopKeyDeleteTime(Commands.SetTopKeyDeleteTime command)
    {
        try
        {
            var count = _dbProvider.SetTopKeyDeleteTime(command.BlobStoreFileIdsFilter, command.GreaterThanDeleteDateFilter, command.NewDeleteDate);
            Sender.Tell(new Responses.Success(count));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleDeleteTopKeys(Commands.DeleteTopKeys command)
    {
        try
        {
            var count = _dbProvider.DeleteTopKeys(command.LessEqualDeleteTimeFilter);
            Sender.Tell(new Responses.Success(count));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleDeleteTopKey(Commands.DeleteTopKey command)
    {
        try
        {
            var count = _dbProvider.DeleteTopKey(command.BlobStoreId, command.Transaction);
            Sender.Tell(new Responses.Success(count));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleSetDeleteTimeOfZeroRefCountChunks(Commands.SetDeleteTimeOfZeroRefCountChunks command)
    {
        try
        {
            var count = _dbProvider.SetDeleteTimeOfZeroRefCountChunks(command.newDeleteTime);
            Sender.Tell(new Responses.Success(count));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    /// <summary>
    /// Deletes .data files under the store path that no container row references and that are not
    /// active, then replies with how many deletions succeeded.
    /// </summary>
    private void HandleRemoveUnusedBlobFiles(Commands.RemoveUnusedBlobFiles command)
    {
        try
        {
            var dbChunkFilePaths = _dbProvider.GetDistinctBlobsPartialPathToContainers();
            var activeContainerFilePaths = GetActiveContainerFilePaths();
            var baseChunkStorePath = _configuration.ChunkStorePath ?? "";
            // The 10-minute age cutoff keeps recently written files whose rows may not be saved
            // yet.
            var maxModifiedDateTimeFilter = DateTime.UtcNow - TimeSpan.FromMinutes(10);

            // The search is recursive; the active-container match ignores case, while the match
            // against database paths uses the default ordinal suffix comparison.
            var deleteCandidates = _fileService.ListFiles(baseChunkStorePath, "*.data", true)
                .Where(f => f.LastWriteTimeUtc <= maxModifiedDateTimeFilter) // Give 10 minutes for new database partial paths to be persisted.
                .Where(f => !activeContainerFilePaths.Any(c => f.Path.EndsWith(c, StringComparison.OrdinalIgnoreCase)))
                .Where(f => !dbChunkFilePaths.Any(db => f.Path.EndsWith(db)))
                .ToArray();

            var deleted = 0;

            foreach (var candidate in deleteCandidates)
            {
                try
                {
                    // A file that fails to delete is logged and skipped, so one failure neither
                    // stops the loop nor counts as deleted.
                    _fileService.Delete(candidate.Path);
                    deleted++;
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, $"Could not delete unused chunk file '{candidate}'.");
                }
            }
            Sender.Tell(new Responses.RemovedUnusedBlobFiles(deleted));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleBeginTransaction(Commands.BeginTransaction command)
    {
        try
        {
            var transaction = _dbProvider.BeginTransaction();
            // The transaction object itself is the reply; callers pass it back in later commands,
            // and it is the key for container tracking.
            Sender.Tell(transaction);
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleCommitTransaction(Commands.CommitTransaction command)
    {
        try
        {
            _dbProvider.CommitTransaction(command.Transaction);
            // Tracking is cleared only after the commit succeeds; if the commit throws, the
            // containers stay marked active.
            _activeContainersByTransaction.TryRemove(command.Transaction, out _);
            Sender.Tell(Done.Instance);
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleRollbackTransaction(Commands.RollbackTransaction command)
    {
        try
        {
            _dbProvider.RollbackTransaction(command.Transaction);
            // As with commit, a rollback that throws leaves the transaction's containers marked
            // active.
            _activeContainersByTransaction.TryRemove(command.Transaction, out _);
            Sender.Tell(Done.Instance);
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleGetActiveContainerFilePaths(Commands.GetActiveContainerFilePaths command)
    {
        try
        {
            var activeFilePaths = GetActiveContainerFilePaths();
            Sender.Tell(new Responses.ActiveContainerFilePaths(activeFilePaths));
        }
        catch (Exception ex)
        {
            Sender.Tell(new Status.Failure(ex));
        }
    }

    private void HandleActiveContainerChanged(StoreChunkDispatcherActor.ActiveContainerChanged changed)
    {
        // Sent by the dispatcher when it switches containers; only the latest path is kept.
        _activeDispatcherContainerPath = changed.DbPath;
    }

    /// <summary>
    /// Union of the open transactions' container paths and the dispatcher's current container, with
    /// duplicates removed ignoring case; empty when neither exists.
    /// </summary>
    private string[] GetActiveContainerFilePaths()
    {
        var activeContainerFilePaths =
            new HashSet<string>(
                _activeContainersByTransaction.Values.SelectMany(bag => bag),
                StringComparer.OrdinalIgnoreCase);

        if (_activeDispatcherContainerPath != null)
        {
            activeContainerFilePaths.Add(_activeDispatcherContainerPath);
        }

        return activeContainerFilePaths.ToArray();
    }

    /// <summary>
    /// Only the actor factory is passed explicitly; the resolver supplies the remaining constructor
    /// arguments.
    /// </summary>
    public static Props Props(IDependencyResolver dependencyResolver, IActorFactory actorFactory)
    {
        return dependencyResolver.Props<DatabaseActor>(actorFactory);
    }
}
