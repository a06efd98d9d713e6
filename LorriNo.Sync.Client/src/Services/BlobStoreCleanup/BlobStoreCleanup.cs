/*
 * Runs three database maintenance passes over the blob store tables, each in its own DI scope that
 * supplies the settings store, context factory, maintenance service and state store. TopKeyCleanup
 * repeatedly selects stale current-file rows and active maintenance top keys, stamps their
 * LastChecked time in batches, and stops once both sources come back empty. RefCountCleanup walks
 * BlobStoreFile ids in ascending batches, and DeleteUnusedChunks deletes reference-count rows
 * whose count is zero or below once they are older than a safety delay. Before each round of work,
 * every loop pauses for CleanupLockDelay through DelayOnCleanupLockedAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Domain.StateStore.Settings;
using LorriNo.Sync.Client.Extensions;
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Client.Infrastructure.Model;
using LorriNo.Sync.Client.Infrastructure.SqliteTableModel.BlobStore;
using LorriNo.Sync.Client.Services.Sqlite;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Settings;
using LorriNo.Sync.Client.Stores.SettingsStore;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MaintenanceChunkRefCountState = LorriNo.Sync.Client.Domain.StateStore.Settings.MaintenanceChunkRefCountState;
using MaintenanceTopKeyState = LorriNo.Sync.Client.Domain.StateStore.Settings.MaintenanceTopKeyState;

namespace LorriNo.Sync.Client.Services.BlobStoreCleanup;

public class BlobStoreCleanup(IServiceProvider serviceProvider) : IBlobStoreCleanup
{
    /// <summary>
    /// Passed to DeleteMaintenanceChunkRefCountAsync at the start of both TopKeyCleanup and
    /// RefCountCleanup; as a static readonly field it is built once per process.
    /// </summary>
    private static readonly DateTime _topKeyMaintenanceDeleteTime = new(9999, 1, 1, 1, 1, 1, DateTimeKind.Utc);
    private static readonly int _maintenanceChunkRefCount = -10000;
    /// <summary>
    /// Caps the rows each TopKeyCleanup query takes and the ids put into each IN or CASE predicate;
    /// because of the Take limit, each round's list fits in a single batch.
    /// </summary>
    private const int BatchSize = 32;
    private const int SaveBatchSize = 100;

    public async Task TopKeyCleanup(ILogger logger, CancellationToken cancellationToken)
    {
        using var scope = serviceProvider.CreateScope();
        var settingsStore = scope.ServiceProvider.GetRequiredService<ICustomSettingsStore>();
        var syncContextFactory = scope.ServiceProvider.GetRequiredService<ISyncContextFactory>();
        var maintenanceService = scope.ServiceProvider.GetRequiredService<IBlobTransferMaintenanceService>();
        var stateStore = scope.ServiceProvider.GetRequiredService<IStateStore>();
        // Persisted maintenance state; only its start time is read here, and the state is written
        // back at the end only if that start time is still unset.
        var maintenanceTopKeyState = stateStore.Read<MaintenanceTopKeyState>();
        // Read once, unlike the per-round read inside the loop, so the end-of-run check uses the
        // value from when the method began.
        var blobStoreMaintenanceEnabledState = settingsStore.ParseRead<bool, CustomSettingsKey>(CustomSettingsKey.BlobStoreMaintenanceEnabled).Value;
        var config =new
        {
            CleanupLockDelay = settingsStore.ParseRead<TimeSpan, CustomSettingsKey>(CustomSettingsKey.CleanupLockDelay).Value,
            StaleTopKeyAge = settingsStore.ParseRead<TimeSpan, CustomSettingsKey>(CustomSettingsKey.StaleTopKeyAge).Value
        };
        // A missing start time becomes default(DateTimeOffset), which the final check treats as
        // not yet started.
        var blobStoreMaintenanceStartedAt = maintenanceTopKeyState.BlobStoreMaintenanceStartedAt ?? default;

        //Clean up -10,000 chunks, it's no longer needed and will cause the RefCountCleanup to go haywire.
        var deletedChunks =  await maintenanceService.DeleteMaintenanceChunkRefCountAsync(_topKeyMaintenanceDeleteTime);

        logger.LogInformation("Cleanup config: {config}", config);
        // Fixed for the whole run. With a StaleTopKeyAge of seven days, rows last checked seven or
        // more days before the start qualify. Each processed row gets LastChecked = now, which is
        // later than the cutoff for a non-negative age, so it drops out of later rounds and the
        // loop can end.
        DateTime topFolderStaleCutoff = DateTime.UtcNow.Subtract(config.StaleTopKeyAge);

        using var context = await syncContextFactory.CreateAsync(SyncContextNames.TopKeyCleanup);
        
        do
        {
            // Reread every round, so turning maintenance on mid-run stops new stale rows from
            // being picked while maintenance top keys are still handled.
            var blobStoreMaintenanceEnabled = settingsStore.ParseRead<bool, CustomSettingsKey>(CustomSettingsKey.BlobStoreMaintenanceEnabled).Value;
            var referencedTargetkeys = new List<(Guid BlobStoreFileId, Guid CurrentReferencedTargetKey)>();
            var maintenanceTopKeys = new List<MaintenanceTopKeyExternalKey>();

            // The enabled flag is folded into the SQL filter, so when maintenance is on the query
            // returns nothing. Rows with a null target key are excluded before Take, so they do
            // not fill the batch.
            referencedTargetkeys = [.. context.BlobStoreCurrentFile
                .Where(x => x.LastChecked <= topFolderStaleCutoff && blobStoreMaintenanceEnabled == false && x.CurrentReferencedTargetKey != null)
                .Select(x => new
                {
                    x.BlobStoreFileId,
                    x.CurrentReferencedTargetKey
                })
                .Distinct()
                .OrderBy(x => x.BlobStoreFileId)
                .Take(BatchSize)
                .AsEnumerable()
                .Where(x => x.CurrentReferencedTargetKey.HasValue)
                .Select(x => (BlobStoreFileId: x.BlobStoreFileId, CurrentReferencedTargetKey: x.CurrentReferencedTargetKey.Value))];

            // Fetched anew every round; the loop ends only when both this list and the stale-row
            // query are empty.
            maintenanceTopKeys = await maintenanceService.GetActiveMaintenanceTopKeysAsync();
            var maintenanceTopKeysIds = maintenanceTopKeys.Select(x => new { x.BlobStoreFileId, x.Id }).ToList();

            bool hasMaintenanceTopKeys = maintenanceTopKeysIds.Count != 0;
            bool hasReferencedTargetkeys = referencedTargetkeys.Count != 0;

            if (!hasMaintenanceTopKeys && !hasReferencedTargetkeys) { break; }

            // Waits before any batch of this round is written; a cancelled token ends the wait
            // with an exception that leaves the method.
            await DelayOnCleanupLockedAsync(logger, settingsStore, maintenanceService, cancellationToken);

            if (hasReferencedTargetkeys)
            {
                // Batch splits the list into groups of BatchSize, and because the query took at
                // most BatchSize rows, this body runs once per round.
                foreach (var batch in referencedTargetkeys.ToList().Batch(BatchSize))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var batchList = batch.ToList();
                    if (batchList.Count == 0) continue;

                    var blobStoreFileIds = batchList.Select(b => b.BlobStoreFileId).Distinct().AsEnumerable();
                    // Matches every current-file row with one of these file ids, including rows
                    // whose target key differs from the selected pair.
                    var topKeysPredicate = ExpressionExtensions.BuildInPredicate<BlobStoreCurrentFileSqliteTableModel>(x => x.BlobStoreFileId, blobStoreFileIds);

                    // ExecuteUpdateAsync sends the UPDATE directly and bypasses the change
                    // tracker, so the new LastChecked is stored at once; that timestamp keeps
                    // these rows out of the next round's stale query.
                    await context.BlobStoreCurrentFile
                        .Where(topKeysPredicate)
                        .ExecuteUpdateAsync(s => s.SetProperty(x => x.LastChecked, DateTime.UtcNow), cancellationToken);

                    // Drops the processed entries from the local list, which is rebuilt from the
                    // query in the next round.
                    referencedTargetkeys.RemoveAll(b => batchList.Any(bl => bl.BlobStoreFileId == b.BlobStoreFileId));
                }
            }

            // Commits any tracked changes; the bulk update above has already been written.
            await context.SaveChangesAsync(cancellationToken);
            if (hasMaintenanceTopKeys)
            {                
                foreach (var batch in maintenanceTopKeysIds.ToList().Batch(BatchSize))
                {
                    var batchList = batch.ToList();
                    if (batchList.Count == 0) {
                        continue;
                    }

                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var blobStoreFileIds = batchList.Select(b => b.BlobStoreFileId).AsEnumerable();
                        var topKeysPredicate = ExpressionExtensions.BuildInPredicate<BlobStoreCurrentFileSqliteTableModel>(x => x.BlobStoreFileId, blobStoreFileIds);
                        
                        // Builds a CASE on BlobStoreFileId that yields the paired maintenance top
                        // key Id, or null for an id not in the batch; both sequences come from
                        // batchList in the same order. Example: file A with key K1 and file B with
                        // key K2 map A to K1 and B to K2.
                        var topKeysCase = ExpressionExtensions.BuildCasePredicate<BlobStoreCurrentFileSqliteTableModel, Guid,  Guid?>(
                            x => x.BlobStoreFileId, batchList.Select(p => p.BlobStoreFileId), x => x.Id, batchList.Select(p => p.Id),
                            x => (Guid?)null
                        );

                        // Sets LastChecked and the current target key for the whole batch in one
                        // statement.
                        await context.BlobStoreCurrentFile
                            .Where(topKeysPredicate)
                            .ExecuteUpdateAsync(s => s
                                .SetProperty(x => x.LastChecked, DateTime.UtcNow)
                                .SetProperty(x => x.CurrentReferencedTargetKey, topKeysCase),
                                cancellationToken);

                        maintenanceTopKeysIds.RemoveAll(id => batchList.Contains(id));

                    }
                    catch (DbUpdateException exception)
                    {
                        maintenanceTopKeysIds.RemoveAll(id => batchList.Contains(id));                        
                        // Look for the real SQLite reason (UNIQUE, FK, etc.)
                        var sqlite = exception.GetBaseException() as SqliteException
                                    ?? exception.InnerException as SqliteException;
                        logger.LogError(exception, "SQLite update failed: {Code} {Msg}", sqlite?.SqliteErrorCode, sqlite?.Message);
                        // Rethrowing after the log ends the whole TopKeyCleanup run, and the
                        // caller receives the original exception.
                        throw;
                    }
                }

                await context.SaveChangesAsync(cancellationToken);
            };
        } while (true);

        // Records the maintenance start time once, only if maintenance was enabled when the method
        // began and no start time had been saved; Version is bumped before the write.
        if (blobStoreMaintenanceStartedAt == default && blobStoreMaintenanceEnabledState)
        {
            maintenanceTopKeyState.Version++;
            maintenanceTopKeyState.BlobStoreMaintenanceStartedAt = DateTimeOffset.UtcNow;
            stateStore.Write(maintenanceTopKeyState);
        }
    }
    /// <summary>
    /// Any exception in the batch walk, cancellation included, is logged and not rethrown, so the
    /// caller continues normally.
    /// </summary>
    public async Task RefCountCleanup(ILogger logger, CancellationToken cancellationToken)
    {
        using var scope = serviceProvider.CreateScope();
        var settingsStore = scope.ServiceProvider.GetRequiredService<ICustomSettingsStore>();
        var syncContextFactory = scope.ServiceProvider.GetRequiredService<ISyncContextFactory>();
        var maintenanceService = scope.ServiceProvider.GetRequiredService<IBlobTransferMaintenanceService>();
        var stateStore = scope.ServiceProvider.GetRequiredService<IStateStore>();
        var maintenanceChunkRefCountState = stateStore.Read<MaintenanceChunkRefCountState>();

        // A saved position other than Guid.Empty is cleared and persisted before any ids are read,
        // so each run starts from the lowest id.
        if (maintenanceChunkRefCountState.LastProcessedBlobStoreFileId != Guid.Empty)
        {
            maintenanceChunkRefCountState.Version++;
            maintenanceChunkRefCountState.LastProcessedBlobStoreFileId = Guid.Empty;
            stateStore.Write(maintenanceChunkRefCountState);
        }

        var config =new
        {
            CleanupLockDelay = settingsStore.ParseRead<TimeSpan, CustomSettingsKey>(CustomSettingsKey.CleanupLockDelay).Value
        };

        logger.LogInformation("Cleanup config: {config}", config);

        using var context = await syncContextFactory.CreateAsync(SyncContextNames.TopKeyCleanup);

        //Clean up -10,000 chunks, it's no longer needed and will cause the RefCountCleanup to go haywire.
        var deletedChunks =  await maintenanceService.DeleteMaintenanceChunkRefCountAsync(_topKeyMaintenanceDeleteTime);

        // Ascending order makes the last id of each batch the highest one seen so far.
        var blobStoreFilesQueryResult = context.BlobStoreFile
            .Select(x => x.Id)        
            .OrderBy(x => x)
            .AsAsyncEnumerable();

        // Stays null if ToBatches throws, which is why the finally block checks for null.
        IAsyncEnumerator<IReadOnlyList<Guid>> batchEnumerator = default!;

        try
        {
            batchEnumerator = blobStoreFilesQueryResult.ToBatches(BatchSize).GetAsyncEnumerator(cancellationToken);
            var lastProcessedBlobStoreFileId = maintenanceChunkRefCountState.LastProcessedBlobStoreFileId;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                await DelayOnCleanupLockedAsync(logger, settingsStore, maintenanceService, cancellationToken);

                // Running out of ids ends the walk; the delay above still runs once before this
                // final check.
                if (await batchEnumerator.MoveNextAsync() == false) { break; }
                if (batchEnumerator.Current.Count == 0) { continue;}

                var batchIds = batchEnumerator.Current;

                lastProcessedBlobStoreFileId = batchIds.Last();

            } while (true);

            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error during RefCountCleanup. Last processed BlobStoreFileId: {LastProcessedBlobStoreFileId}", maintenanceChunkRefCountState.LastProcessedBlobStoreFileId);
        }
        finally
        {            
            if (batchEnumerator != null)
            {
                // Errors during disposal are ignored, so disposal cannot throw out of the method.
                try { await batchEnumerator.DisposeAsync(); } catch { }
            }
        }
    }

    /// <summary>
    /// Streams chunk file names that qualify for deletion, then deletes their rows in batches,
    /// pausing before each batch. Any failure is logged and swallowed, so the caller sees a normal
    /// return.
    /// </summary>
    public async Task DeleteUnusedChunks(ILogger logger, CancellationToken cancellationToken)
    {
        // This local constant hides the class field of the same value.
        const int BatchSize = 32;

        using var scope = serviceProvider.CreateScope();
        var settingsStore = scope.ServiceProvider.GetRequiredService<ICustomSettingsStore>();
        var maintenanceService = scope.ServiceProvider.GetRequiredService<IBlobTransferMaintenanceService>();
        var syncContextFactory = scope.ServiceProvider.GetRequiredService<ISyncContextFactory>();
            
        var config =new
        {
            CleanupLockDelay = settingsStore.ParseRead<TimeSpan, CustomSettingsKey>(CustomSettingsKey.CleanupLockDelay).Value,
            ChunkSafetyDelay = settingsStore.ParseRead<TimeSpan, CustomSettingsKey>(CustomSettingsKey.ChunkSafetyDelay).Value,
        };
        logger.LogInformation("Cleanup config: {config}", config);

        using var context = await syncContextFactory.CreateAsync(SyncContextNames.BlobStore);
        
        // The cut-off is taken once, here, as SQLite cannot subtract a TimeSpan; the delete below
        // applies it again.
        var chunkSafetyCutoff = DateTime.UtcNow.Subtract(config.ChunkSafetyDelay);
        // Distinct chunk file names whose rows are past the safety cut-off and have no positive
        // reference count, streamed in name order.
        var filesQuery = context
            .BlobChunkRefCount
            .Where(x => x.LastCheckedForCleanup < chunkSafetyCutoff)
            .Where(x => x.RefCount <= 0)
            .Select(x => x.ChunkFile)
            .Distinct()
            .OrderBy(x => x)
            .AsAsyncEnumerable();

        IAsyncEnumerator<IReadOnlyList<string>> batchEnumerator = default!;
        
        try
        {
            batchEnumerator = filesQuery.ToBatches(BatchSize).GetAsyncEnumerator(cancellationToken);
            
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                await DelayOnCleanupLockedAsync(logger, settingsStore, maintenanceService, cancellationToken);

                if (await batchEnumerator.MoveNextAsync() == false) { break; }
                if (batchEnumerator.Current.Count == 0) { continue;}
                
                var batchFiles = batchEnumerator.Current;

                // Both conditions are applied again, so a row for the same file that was rechecked
                // or gained a reference after the read is kept. Example: with a one-hour delay
                // taken at noon, a zero-count row last checked at 10:30 is deleted and one checked
                // at 11:15 stays.
                await context.BlobChunkRefCount
                    .Where(chunk => batchFiles.Contains(chunk.ChunkFile))
                    .Where(chunk => chunk.LastCheckedForCleanup < chunkSafetyCutoff)
                    .Where(chunk => chunk.RefCount <= 0)
                    .ExecuteDeleteAsync(cancellationToken);

            } while (true);

            await Task.CompletedTask;
        }
        catch(Exception ex)
        {
            logger.LogError(ex, "Error during OrphanFileCleanup.");
        }
        finally
        {            
            if (batchEnumerator != null)
            {
                try { await batchEnumerator.DisposeAsync(); } catch { }
            }
        }
    }


    /// <summary>
    /// Reads CleanupLockDelay on every call, so a changed setting applies from the next batch. It
    /// then waits that long each time it is called, and cancellation ends the wait by throwing.
    /// </summary>
    private async Task DelayOnCleanupLockedAsync(ILogger logger, ICustomSettingsStore settingsStore, IBlobTransferMaintenanceService maintenanceService, CancellationToken cancellationToken)
    {
        var cleanupLockDelay = settingsStore.ParseRead<TimeSpan, CustomSettingsKey>(CustomSettingsKey.CleanupLockDelay).Value;
        logger.LogDebug("Cleanup lock detected, delaying cleanup operation for: {CleanupLockDelay}", cleanupLockDelay);
        await Task.Delay(cleanupLockDelay, cancellationToken);
    }
}
