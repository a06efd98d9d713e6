/*
 * Reads and updates client sync state in a SQLite database through EF Core, with every query or
 * write opening its own context scope from the factory and disposing it when done.
 * GetItemsReadyForSync streams pending upload jobs from two table layouts: task-based rows first,
 * then the transfer-job rows, each flagged by OldImplementation. Other methods delete transfer
 * rows and upload revisions, toggle a task's pause flag and read or set its malware-scanning flag.
 * Some writes serialize on the static SyncContext.WriteSemaphore, acquiring it before the database
 * call and releasing it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Common.Domain;
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Client.Infrastructure.Model;
using LorriNo.Sync.Client.Stores.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MySyncJobDescription = LorriNo.Sync.Client.Common.Domain.SyncJobDescription;
using SyncStateEntityInMigration = LorriNo.Sync.Client.Common.Domain.SyncStateEntity;

namespace LorriNo.Sync.Client.Services.BlobTransferSync;

public class SqliteSyncStateService : ISyncStateService
{
    private readonly ISyncContextFactory _syncContextFactory;
    private readonly ILogger<SqliteSyncStateService> _logger;

    public SqliteSyncStateService(ISyncContextFactory syncContextFactory, ILogger<SqliteSyncStateService> logger)
    {
        _logger = logger;
        _syncContextFactory = syncContextFactory;
    }

    public IAsyncEnumerable<MySyncJobDescription> GetItemsReadyForSync()
    {
        // Concat enumerates lazily, finishing the old-layout stream before the new one starts.
        // Each inner iterator opens its context only when enumeration reaches it and disposes it
        // when that stream completes.
        return GetItemsReadyForSync_Old().Concat(GetItemsReadyForSync_New());
    }

    /// <summary>
    /// Yields one description per BlobTransferJob row, whatever its state, with that job's files
    /// copied into an array. The context stays open between yields, so it lives as long as the
    /// caller keeps enumerating.
    /// </summary>
    private async IAsyncEnumerable<MySyncJobDescription> GetItemsReadyForSync_New()
    {
        using var contextScope = _syncContextFactory.CreateSyncContext();

        // The anonymous projection makes EF select only the listed columns, with the job's files
        // fetched inside the same query.
        var transferJobs = contextScope.Context.BlobTransferJobs
            .AsNoTracking()
            .Select(j => new
            {
                TaskId = j.TaskId,
                Revision = j.Revision,
                Files = j.Files.Select(f => new
                {
                    f.Id,
                    f.BlobStoreFileId,
                    f.Hash,
                    f.LastModificationTimeUtc
                })
            })
            .AsAsyncEnumerable();

        await foreach (var job in transferJobs)
        {
            yield return new MySyncJobDescription
            {
                TaskId = job.TaskId,
                Revision = job.Revision,
                SyncStates = job.Files.Select(f => new SyncStateEntityInMigration
                {
                    Id = f.Id,
                    BlobStoreFileId = f.BlobStoreFileId,
                    Task = job.TaskId,
                    Hash = f.Hash,
                    ModificationTime = f.LastModificationTimeUtc,
                    OldImplementation = false,
                }).ToArray()
            };
        }
    }

    /// <summary>
    /// Streams tasks in the UploadStarted state and runs two more queries per task on the same
    /// context while the outer stream is still open.
    /// </summary>
    private async IAsyncEnumerable<MySyncJobDescription> GetItemsReadyForSync_Old()
    {
        using var contextScope = _syncContextFactory.CreateSyncContext();

        var syncTasks = contextScope.Context.SyncTasks
            .AsNoTracking()
            .Where(task => task.RevisionStateType == StateType.UploadStarted)
            .Select(task => new {task.TaskId, task.CurrentRevision })
            .AsAsyncEnumerable();

        await foreach(var syncTask in syncTasks)
        {
            var itemToBeSynced = new MySyncJobDescription
            {
                TaskId = syncTask.TaskId,
                Revision = syncTask.CurrentRevision
            };

            // A null file hash becomes an empty string, and ChangedAt is turned into a UTC
            // DateTime so both layouts report times the same way.
            var blobTransferStates = await contextScope.Context.BlobTransferStates
                .AsNoTracking()
                .Where(t => t.SyncFile.Task.TaskId == syncTask.TaskId && t.SyncFile.Task.RevisionStateType == StateType.UploadStarted)
                .Select(btf => new SyncStateEntityInMigration
                {
                    Id = btf.Id,
                    IsStarted = btf.IsStarted,
                    BlobStoreFileId = btf.SyncFile.BlobStoreFileId,
                    Task = btf.SyncFile.Task.TaskId,
                    Hash = btf.SyncFile.Hash ?? string.Empty,
                    ModificationTime = btf.SyncFile.ChangedAt.UtcDateTime,
                    OldImplementation = true,
                })
                .ToArrayAsync();

            itemToBeSynced.SyncStates = blobTransferStates;

            // Rows here mean an upload revision for the task is still recorded.
            var uploadRevisions = await contextScope.Context.UploadRevisionInProgress
                .AsNoTracking()
                .Where(u => u.TaskId == syncTask.TaskId)
                .ToArrayAsync();

            // A task is yielded only when both queries return nothing, so every description from
            // this path carries an empty SyncStates array. For example, a task with two transfer
            // states is skipped, while one with none and no upload revision is yielded.
            if (!itemToBeSynced.SyncStates.Any() && !uploadRevisions.Any())
            {
                yield return itemToBeSynced;
            }
        }
    }

    public async Task DeleteUploadRevisionInProgress(Guid taskId)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext();
        // Only the first matching row is read, so only one row is removed even when several exist
        // for the task. Because it is untracked, Remove attaches it in the Deleted state for
        // SaveChangesAsync. No match leaves the table unchanged.
        var uploadRevision = await contextScope.Context.UploadRevisionInProgress.AsNoTracking()
            .Where(x => x.TaskId == taskId)
            .FirstOrDefaultAsync();

        if (uploadRevision is not null)
        {
            contextScope.Context.UploadRevisionInProgress.Remove(uploadRevision);
            await contextScope.Context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// ExecuteDeleteAsync sends the DELETE straight to the database, bypassing the change tracker.
    /// It returns the affected row count, which is 0 when the id is absent.
    /// </summary>
    public async Task<int> RemoveSyncItem(Guid entityId)
    {
        await SyncContext.WriteSemaphore.WaitAsync();
        try
        {
            using var contextScope = _syncContextFactory.CreateSyncContext();

            var rows = await contextScope.Context.BlobTransferStates
                .Where(b => b.Id == entityId)
                .ExecuteDeleteAsync();

            return rows;
        }
        finally
        {
            SyncContext.WriteSemaphore.Release();
        }

    }

    public async Task<int> RemoveSyncFile(Guid entityId)
    {
        await SyncContext.WriteSemaphore.WaitAsync();
        try
        {
            using var contextScope = _syncContextFactory.CreateSyncContext();

            // Matches on BlobStoreFileId rather than the row id, so one call can remove several
            // rows.
            var rows = await contextScope.Context.BlobTransferFiles
                .Where(b => b.BlobStoreFileId == entityId)
                .ExecuteDeleteAsync();

            return rows;
        }
        finally
        {
            SyncContext.WriteSemaphore.Release();
        }
    }

    public async Task CleanSyncJobsForTask(Guid taskId)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext();
        // RemoveRange enumerates this query, loading and tracking every matching state before
        // marking each one deleted. The count from SaveChangesAsync therefore covers only these
        // states.
        var blobTransferStatesToBeDeleted = contextScope.Context.BlobTransferStates.AsQueryable().Where(b => b.SyncFile.Task.TaskId == taskId);
        contextScope.Context.BlobTransferStates.RemoveRange(blobTransferStatesToBeDeleted);
        var numberOfDeletedItems = await contextScope.Context.SaveChangesAsync().ConfigureAwait(false);
        // The task's transfer job goes with them (its files through the foreign key), so an upload
        // the server has completed leaves nothing pending for the task.
        await contextScope.Context.BlobTransferJobs.Where(j => j.TaskId == taskId).ExecuteDeleteAsync();
        // The logged number leaves out the jobs, since the result of the job delete is discarded.
        _logger.LogTrace("Deleted {NumberOfDeletedItems} blob transfer states for task {TaskId}", numberOfDeletedItems, taskId);
    }

    public async Task PauseSyncTask(Guid taskId)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext();
        // The matching rows are loaded as tracked entities, so flag changes are written by
        // SaveChangesAsync. With no match, nothing is saved but the trace is still logged.
        var syncTask = contextScope.Context.SyncTasks
            .Where(t => t.TaskId == taskId);

        foreach (var task in syncTask)
        {
            task.Paused = true;
        }

        await contextScope.Context.SaveChangesAsync().ConfigureAwait(false);
        _logger.LogTrace("Paused task {TaskId}", taskId);
    }

    public async Task UnpauseSyncTask(Guid taskId)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext();
        // Mirrors PauseSyncTask, clearing the flag instead of setting it.
        var syncTask = contextScope.Context.SyncTasks
            .Where(t => t.TaskId == taskId);

        foreach (var task in syncTask)
        {
            task.Paused = false;
        }

        await contextScope.Context.SaveChangesAsync().ConfigureAwait(false);
        _logger.LogTrace("Unpaused task {TaskId}", taskId);
    }

    public async Task<bool> IsTaskPausedAsync(Guid taskId)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext();
        var syncTask = await contextScope.Context.SyncTasks.FirstOrDefaultAsync(t => t.TaskId == taskId);
        // An unknown task counts as not paused.
        return syncTask?.Paused ?? false;
    }

    /// <summary>
    /// Synchronous twin of IsTaskPausedAsync for callers that cannot await.
    /// </summary>
    public bool IsTaskPaused(Guid taskId)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext();
        var syncTask = contextScope.Context.SyncTasks.FirstOrDefault(t => t.TaskId == taskId);
        return syncTask?.Paused ?? false;
    }

    public async Task<bool> IsWaitingForMalwareScanningCompletedAsync(Guid taskId, StateType stateType, CancellationToken cancellationToken)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext();
        // The state filter means a task in any other RevisionStateType reports false, as does a
        // missing task.
        var syncTask = await contextScope.Context.SyncTasks
            .Where(t => t.RevisionStateType == stateType)
            .FirstOrDefaultAsync(t => t.TaskId == taskId, cancellationToken);

        return syncTask?.IsScanningForMalware ?? false;
    }

    public async Task SetMalwareScanningStatusAsync(Guid taskId, StateType stateType, bool isScanning, CancellationToken cancellationToken)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext();
        // The wait sits outside the try block, so a cancelled wait throws without calling Release
        // on a slot it never took.
        await SyncContext.WriteSemaphore.WaitAsync(cancellationToken);
        try
        {
            // Updates the column in the database for every matching row without loading any
            // entities.
            await contextScope.Context.SyncTasks
                .Where(t => t.TaskId == taskId && t.RevisionStateType == stateType)
                .ExecuteUpdateAsync(p => p.SetProperty(t => t.IsScanningForMalware, isScanning), cancellationToken);
        }
        finally
        {
            SyncContext.WriteSemaphore.Release();
        }
    }

    public void SetMalwareScanningStatus(Guid taskId, StateType stateType, bool isScanning, CancellationToken cancellationToken)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext();
        // The token bounds only this wait, since ExecuteUpdate is not given it.
        SyncContext.WriteSemaphore.Wait(cancellationToken);
        try
        {
            contextScope.Context.SyncTasks
                .Where(t => t.TaskId == taskId && t.RevisionStateType == stateType)
                .ExecuteUpdate(p => p.SetProperty(t => t.IsScanningForMalware, isScanning));
        }
        finally
        {
            SyncContext.WriteSemaphore.Release();
        }
    }
}
