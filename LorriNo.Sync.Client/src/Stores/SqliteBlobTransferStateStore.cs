/*
 * Persists and queries blob transfer work for sync tasks, opening a fresh database context from
 * the factory on every call and disposing it when the call ends. Creating a job turns state diffs
 * into one job row holding a file entry per queued file. Deleting removes a task's states, files
 * and jobs under the shared write semaphore. Two checks, one async and one blocking, report
 * whether a task still has transfer states, jobs or an in-progress upload revision.
 */
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Client.Infrastructure.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BlobTransferJob = LorriNo.Sync.Client.Infrastructure.Model.BlobTransferJob;

namespace LorriNo.Sync.Client.Stores;

public class SqliteBlobTransferStateStore : IBlobTransferStateStore
{
    private readonly ISyncContextFactory _syncContextFactory;
    private readonly ILogger<SqliteBlobTransferStateStore> _logger;

    public SqliteBlobTransferStateStore(ISyncContextFactory syncContextFactory, ILogger<SqliteBlobTransferStateStore> logger)
    {
        _syncContextFactory = syncContextFactory;
        _logger = logger;
    }

    /// <summary>
    /// Only diffs for files that are not deleted are queued. For example, diffs for a folder, a
    /// deleted file and a modified file yield one file entry. When nothing qualifies, no job row is
    /// added, though SaveChangesAsync still runs.
    /// </summary>
    public async Task CreateBlobTransferJob(Guid taskId, long revision, IEnumerable<IStateDiff> diffs)
    {
        using var syncContext = _syncContextFactory.CreateSyncContext();

        var blobTransferJob = new BlobTransferJob
        {
            TaskId = taskId,
            Revision = revision
        };
        foreach( var d in diffs )
        {
            if( !d.Path.IsFolder && d.ChangeType != StateChange.Deleted )
            {
                var blobTransferFile = new BlobTransferFile
                {
                    BlobStoreFileId = d.FileInfo.BlobStoreFileId,
                    Hash = d.FileInfo.Hash,
                    LastModificationTimeUtc = d.FileInfo.LastModificationTimeUtc,
                    TaskId = taskId
                };

                blobTransferJob.Files.Add(blobTransferFile);

                _logger.LogInformation("Queuing {FullPath} with key {BlobKey} for syncing",
                    d.Path.FullPath, d.FileInfo.BlobStoreFileId);
            }
        }

        if( blobTransferJob.Files.Count > 0 )
        {
            syncContext.Context.BlobTransferJobs.Add(blobTransferJob);
        }

        await syncContext.Context.SaveChangesAsync();
    }

    public async Task DeleteBlobTransferJob(Guid taskId)
    {
        using var syncContext = _syncContextFactory.CreateSyncContext();
        // ExecuteDeleteAsync issues bulk deletes straight to the database without change tracking.
        // Holding WriteSemaphore serializes them with any other code that takes it, and the
        // finally block releases it even if a delete throws.
        await SyncContext.WriteSemaphore.WaitAsync();
        try
        {
            // States are removed first, then files, then jobs, all filtered by the same task id.
            var states = await syncContext.Context.BlobTransferStates
                .Where(f => f.SyncFile.Task != null && f.SyncFile.Task.TaskId == taskId)
                .ExecuteDeleteAsync();

            await syncContext.Context.BlobTransferFiles
                .Where(f => f.TaskId == taskId)
                .ExecuteDeleteAsync();

            await syncContext.Context.BlobTransferJobs
                .Where(j => j.TaskId == taskId)
                .ExecuteDeleteAsync();

            // The logged count is the number of transfer state rows only, not files or jobs.
            _logger.LogInformation("Deleted {Count} blob transfer states for task {TaskId}", states, taskId);
        }
        finally
        {
            SyncContext.WriteSemaphore.Release();
        }
    }

    public async Task<bool> IsTransferringBlobsAsync(Guid taskId, CancellationToken cancellationToken)
    {
        using var syncContext = _syncContextFactory.CreateSyncContext();
        // The non-short-circuiting | means all three queries are awaited even when the first finds
        // a row. Each query receives the cancellation token.
        var result = await syncContext.Context.BlobTransferStates.Where(f => f.SyncFile.Task != null && f.SyncFile.Task.TaskId == taskId).AnyAsync(cancellationToken)
                     | await syncContext.Context.BlobTransferJobs.Where(j => j.TaskId == taskId).AnyAsync(cancellationToken)
                     | await syncContext.Context.UploadRevisionInProgress.Where(f => f.TaskId == taskId).AnyAsync(cancellationToken);
        return result;
    }

    public bool IsTransferringBlobs(Guid taskId)
    {
        using var syncContext = _syncContextFactory.CreateSyncContext();
        var blobTransferStates = syncContext.Context.BlobTransferStates.Where(f => f.SyncFile.Task != null && f.SyncFile.Task.TaskId == taskId );
        var blobTransferJobs = syncContext.Context.BlobTransferJobs.Where(j => j.TaskId == taskId);
        var uploadRevisionInProgress = syncContext.Context.UploadRevisionInProgress.Where(f => f.TaskId == taskId);
        // Unlike the async version, || stops at the first table with a matching row, so later
        // queries may not run.
        return blobTransferStates.Any() || blobTransferJobs.Any() || uploadRevisionInProgress.Any();
    }
}
