/*
 * Persists per-task sync state (a folder/file tree, revision counters and status) through contexts
 * from ISyncContextFactory, opening and disposing one context scope per public call. Reads rebuild
 * the tree from flat folder rows and turn it into an EditableDirectoryState. Incremental writes
 * apply a sequence of diffs through HandleCreated, HandleDelete and HandleChanged, using a
 * path-keyed folder cache, while ReplaceState drops the rows and rebuilds them from a directory
 * snapshot. A transfer diff and pending metadata are kept as JSON rows keyed by task, and
 * committing a transfer diff replays it into the remote state before removing both rows. Bulk
 * deletes and updates that bypass change tracking first take the shared
 * SyncContext.WriteSemaphore.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Client.Common;
using LorriNo.DirectoryState.Common;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Exceptions;
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Client.Infrastructure.Model;
using LorriNo.Sync.Client.Stores.Domain;
using LorriNo.Sync.Synchronizer.Mapping;
using IDirectoryState = LorriNo.DirectoryState.Common.IDirectoryState;
using Microsoft.Extensions.Logging;
using RestDiff = LorriNo.Sync.Rest.v2.Diff;

namespace LorriNo.Sync.Client.Stores
{
    /// <summary>
    /// Holds no state beyond the injected factory and logger, so one instance can serve several
    /// tasks; most methods select rows by the task id and, where given, the state type.
    /// </summary>
    public class SqliteStateStore : IStateStore
    {
        /// <summary>
        /// Supplies a fresh context scope for each call; tableLookup, where a method takes one, is
        /// passed straight on to it.
        /// </summary>
        private readonly ISyncContextFactory _syncContextFactory;
        private readonly ILogger<SqliteStateStore> _logger;

        public SqliteStateStore(ISyncContextFactory syncContextFactory, ILogger<SqliteStateStore> logger)
        {
            _syncContextFactory = syncContextFactory;
            _logger = logger;
        }

        /// <summary>
        /// Returns the task row's revision, status, destination and reconciliation flag, creating
        /// that row through GetOrCreateSyncTask if needed. The folder tree is loaded only when
        /// fetchFolderState is true; otherwise State is null. If the root folder row can't be
        /// found, State is an empty EditableDirectoryState.
        /// </summary>
        public async Task<StateInformation> GetCurrentState(Guid taskId, StateType stateType, Dictionary<string, string> tableLookup = null, CancellationToken cancellationToken = default, bool fetchFolderState = true)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            using var contextScope = _syncContextFactory.CreateSyncContext(tableLookup);
            var syncTask = await contextScope.Context.GetOrCreateSyncTask(taskId, stateType);
            EditableDirectoryState rootState = null;

            if (fetchFolderState)
            {
                // Reads only the task's root reference; the next query reloads that folder with
                // its Files so the root carries its own files.
                var root = await contextScope.Context.SyncTasks
                    .Where(f => f.TaskId == taskId && f.RevisionStateType == stateType)
                    .Select(t => t.Root)
                    .FirstOrDefaultAsync(cancellationToken);

                root = await contextScope.Context.SyncFolders
                    .Include(f => f.Files)
                    .AsSingleQuery()
                    .Where(f => f.Id == root.Id)
                    .FirstOrDefaultAsync(cancellationToken);

                rootState = new EditableDirectoryState();

                if (root == null)
                {
                    return new StateInformation
                    {
                        Revision = syncTask.CurrentRevision,
                        Status = (RevisionsStatus) syncTask.Status,
                        State = rootState,
                        DestinationId = syncTask.DestinationId,
                        HasReconciledWithServer = syncTask.HasReconciledWithServer
                    };
                }

                // Loads every folder of the task in one untracked query, with files and parent, so
                // the tree can be assembled in memory instead of querying level by level.
                var list = await contextScope.Context.SyncFolders
                    .Include(f => f.Files)
                    .Include(i => i.Parent)
                    .AsSingleQuery()
                    .Where(f => f.SyncTask.TaskId == taskId).AsNoTracking()
                    .ToListAsync(cancellationToken);

                // Fill all folders recursively (tree structure)
                root.Folders = FillRecursive(list, root.Id).ToList();

                root.BuildState(rootState);
            }

            stopwatch.Stop();
            _logger.LogTrace("Elapsed time while getting state from database; {ElapsedTime} ms", stopwatch.ElapsedMilliseconds);

            return new StateInformation
            {
                Revision = syncTask.CurrentRevision,
                Status = (RevisionsStatus) syncTask.Status,
                State = rootState,
                DestinationId = syncTask.DestinationId,
                HasReconciledWithServer = syncTask.HasReconciledWithServer
            };
        }

        /// <summary>
        /// Only the LocalState row of the task is touched, whichever state type is read later, and
        /// that row is created if it does not exist yet.
        /// </summary>
        public async Task SetReconciledWithServer(Guid taskId, bool value, CancellationToken cancellationToken = default)
        {
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            var syncTask = await contextScope.Context.GetOrCreateSyncTask(taskId, StateType.LocalState);
            syncTask.HasReconciledWithServer = value;
            await contextScope.Context.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Builds the subtree under parent by scanning the whole flat list at every level, so n
        /// folders cost about n² comparisons. Folders with a null Parent are never picked up as
        /// children. Example: rows A (parent root) and B (parent A) give call(root) = [A],
        /// A.Folders = [B], B.Folders = [].
        /// </summary>
        private static IEnumerable<SyncFolder> FillRecursive(IEnumerable<SyncFolder> list, Guid parent)
        {
            // ToList materializes the children before recursing, so the instances whose Folders
            // are set are the same ones returned.
            var items = list.Where(x => x.Parent?.Id == parent).ToList();

            foreach (var item in items)
            {
                item.Folders = FillRecursive(list, item.Id).ToList();
            }

            return items;
        }

        /// <summary>
        /// Checks three conditions in order and returns at the first hit: two folders with the same
        /// name under one parent, a parentless folder other than the task root, and a file with no
        /// parent folder. A missing task row counts as not corrupt.
        /// </summary>
        public async Task<bool> HasStateCorruption(Guid taskId, StateType stateType, CancellationToken cancellationToken = default)
        {
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            // Projects only the row id and root id, so the checks below can filter on them without
            // loading entities.
            var task = await contextScope.Context.SyncTasks
                .Where(t => t.TaskId == taskId && t.RevisionStateType == stateType)
                .Select(t => new
                {
                    Id = t.Id,
                    RootId = t.Root.Id
                })
                .FirstOrDefaultAsync(cancellationToken);

            if (task == null)
            {
                return false;
            }

            // Example: two folders named "docs" under the same parent form one group of count 2,
            // which reports corruption.
            var hasDuplicates = await contextScope.Context.SyncFolders
                .Where(f => f.SyncTask.Id == task.Id && f.Parent != null)
                .GroupBy(f => new { ParentId = f.Parent!.Id, f.Name })
                .AnyAsync(g => g.Count() > 1, cancellationToken);

            if (hasDuplicates)
            {
                return true;
            }

            // The root has no parent, so it is excluded by id; any other parentless folder is a
            // second root.
            var hasMultipleRoots = await contextScope.Context.SyncFolders
                .Where(f => f.SyncTask.Id == task.Id && f.Parent == null && f.Id != task.RootId)
                .AnyAsync(cancellationToken);

            if (hasMultipleRoots)
            {
                return true;
            }

            var hasOrphanedFiles = await contextScope.Context.Files
                .Where(f => f.Task.Id == task.Id && f.Parent == null)
                .AnyAsync(cancellationToken);

            return hasOrphanedFiles;
        }

        /// <summary>
        /// Applies each diff in order to tracked entities and writes the diffs and the revision
        /// fields together in the single SaveChangesAsync at the end; this method saves nothing
        /// before all diffs are handled.
        /// </summary>
        public async Task UpdateState(IEnumerable<IStateDiff> stateDiff, Guid taskId, StateType stateType, long revision, Guid versionId, RevisionsStatus status, Guid destinationId, Dictionary<string, string> tableLookup = null, CancellationToken cancellationToken = default)
        {
            if (stateDiff == null) throw new ArgumentNullException(nameof(stateDiff));

            using var contextScope = _syncContextFactory.CreateSyncContext(tableLookup);

            var syncTask = await contextScope.Context.GetOrCreateSyncTask(taskId, stateType);
            // Maps full folder paths to folder entities; HandleCreated adds new folders and
            // HandleDelete removes deleted ones, so later diffs in the same batch see the updated
            // tree.
            var stateCache = await contextScope.Context.CreateStateCache(syncTask);

            try
            {
                foreach (var diff in stateDiff)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Each handler is awaited before the next diff starts, because one context
                    // must not run overlapping operations.
                    Task handleAction = diff.ChangeType switch
                    {
                        StateChange.Created => HandleCreated(diff, contextScope.Context, syncTask, stateCache),
                        StateChange.Deleted => HandleDelete(diff, contextScope.Context, stateCache),
                        StateChange.Changed => HandleChanged(diff, contextScope.Context, syncTask, stateCache),
                        _ => throw new InvalidOperationException("Unknown StateChange Type")
                    };

                    await handleAction;
                }
            }
            catch (ResolveFolderException exception)
            {
                // The exception gets the stored revision and the target revision before being
                // rethrown, so the caller can tell which revision step failed; the bare throw
                // keeps the original stack.
                var currentRevision = syncTask.CurrentRevision;
                exception.SetRevisions(currentRevision, revision);
                throw;
            }

            // LatestUploadedRevision takes the old CurrentRevision before it is overwritten;
            // moving from 7 to 8 leaves LatestUploadedRevision 7 and CurrentRevision 8.
            syncTask.LatestUploadedRevision = syncTask.CurrentRevision;
            syncTask.CurrentRevision = revision;
            syncTask.Status = (int)status;
            syncTask.DestinationId = destinationId;
            syncTask.CurrentVersionId = versionId;
            await contextScope.Context.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Removes all files, with their transfer states, and the folders of the task, rebuilds the
        /// tree from source under the task's root and sets the revision fields the same way
        /// UpdateState does. All removals and additions are written in one save.
        /// </summary>
        public async Task ReplaceState(Guid taskId, StateType stateType, IDirectoryState source, long revision, Guid versionId, RevisionsStatus status, Guid destinationId, Dictionary<string, string> tableLookup = null, CancellationToken cancellationToken = default)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            using var contextScope = _syncContextFactory.CreateSyncContext(tableLookup);
            var syncTask = await contextScope.Context.GetOrCreateSyncTask(taskId, stateType);

            var files = await contextScope.Context.Files
                .Include(f => f.BlobTransferStates)
                .AsSingleQuery()
                .Where(f => f.Task == syncTask)
                .ToListAsync(cancellationToken);

            // BlobTransferStates are loaded with the files so they are tracked together with the
            // files being removed.
            contextScope.Context.Files.RemoveRange(files);

            var folders = await contextScope.Context.SyncFolders
                .Where(f => f.SyncTask == syncTask)
                .ToListAsync(cancellationToken);
            contextScope.Context.SyncFolders.RemoveRange(folders);

            // Loaded with its Files and Folders collections so PopulateFolder can add to them;
            // FirstAsync throws if no root folder row exists.
            var root = await contextScope.Context.SyncFolders
                .Include(f => f.Files)
                .Include(f => f.Folders)
                .AsSingleQuery()
                .FirstAsync(f => f.Id == syncTask.Root.Id, cancellationToken);

            PopulateFolder(root, source, syncTask);

            syncTask.LatestUploadedRevision = syncTask.CurrentRevision;
            syncTask.CurrentRevision = revision;
            syncTask.Status = (int)status;
            syncTask.DestinationId = destinationId;
            syncTask.CurrentVersionId = versionId;

            await contextScope.Context.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Copies the snapshot depth first: a directory's files come first, then each subdirectory
        /// is created, attached and filled recursively. Every new entity references both its parent
        /// and the task.
        /// </summary>
        private static void PopulateFolder(SyncFolder target, IDirectoryState source, SyncTask syncTask)
        {
            foreach (var file in source.Files)
            {
                target.Files.Add(new SyncFile
                {
                    Name = file.Name,
                    ChangedAt = file.LastModificationTimeUtc,
                    Size = file.Size,
                    Hash = file.Hash,
                    BlobStoreFileId = file.BlobStoreFileId,
                    Parent = target,
                    Task = syncTask
                });
            }

            foreach (var directory in source.Directories)
            {
                var folder = new SyncFolder
                {
                    Name = directory.Name,
                    Parent = target,
                    SyncTask = syncTask
                };
                target.Folders.Add(folder);
                PopulateFolder(folder, directory, syncTask);
            }
        }

        /// <summary>
        /// Returns the stored diff string for that task and revision, or null when no such row
        /// exists.
        /// </summary>
        public async Task<string> GetBackupDiff(Guid taskId, long revision)
        {
            using (var contextScope = _syncContextFactory.CreateSyncContext(null))
            {
                return contextScope.Context.RevertRemoteDiffs
                    .FirstOrDefault(x => x.Task.TaskId == taskId && x.Revision == revision)
                    ?.Diff;
            }
        }

        /// <summary>
        /// Returns true when there was nothing to remove; otherwise true only if the save reports
        /// at least one affected row.
        /// </summary>
        public async Task<bool> RemoveBackupDiff(Guid taskId)
        {
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            var queue = contextScope.Context.RevertRemoteDiffs.Where(x => x.Task.TaskId == taskId);
            if (!queue.Any()) return true;
            contextScope.Context.RevertRemoteDiffs.RemoveRange(queue);
            var deleted = await contextScope.Context.SaveChangesAsync();
            return deleted > 0;
        }

        /// <summary>
        /// Inserts or overwrites the transfer diff row for the task's RemoteState row, so a later
        /// call replaces the revision, version and JSON of an earlier one.
        /// </summary>
        public async Task StoreTransferDiff(Guid taskId, IEnumerable<IStateDiff> diffs, long revision, Guid versionId)
        {
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            var syncTask = await contextScope.Context.GetOrCreateSyncTask(taskId, StateType.RemoteState);

            var list = diffs.ToList();
            // Diffs are mapped to the REST model before serializing; CommitTransferDiff reverses
            // this with ToStateDiffs, so both sides must use the same mapping.
            var serializedDiffs = JsonSerializer.Serialize(DiffMapper.ToDiffs(list));

            var existing = await contextScope.Context.TransferDiffs.FirstOrDefaultAsync(t => t.Task.Id == syncTask.Id);
            if (existing == null)
            {
                contextScope.Context.TransferDiffs.Add(new TransferDiff
                {
                    Id = Guid.NewGuid(),
                    Task = syncTask,
                    Revision = revision,
                    VersionId = versionId,
                    Diff = serializedDiffs
                });
            }
            else
            {
                existing.Revision = revision;
                existing.VersionId = versionId;
                existing.Diff = serializedDiffs;
            }

            await contextScope.Context.SaveChangesAsync();
        }

        /// <summary>
        /// Replays the stored transfer diff into the RemoteState tree unless the task has already
        /// reached that revision, then removes the transfer row and any pending metadata of the
        /// task. When no transfer row exists, it only logs a warning.
        /// </summary>
        public async Task CommitTransferDiff(Guid taskId)
        {
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            var transferDiff = await contextScope.Context.TransferDiffs
                .Include(t => t.Task)
                .FirstOrDefaultAsync(t => t.Task.TaskId == taskId);

            if (transferDiff == null)
            {
                _logger.LogWarning("No TransferDiff found for task {TaskId} to commit", taskId);
                return;
            }

            // Example: a stored revision of 12 with CurrentRevision 12 or higher is treated as
            // already applied and only deleted; revision 12 over CurrentRevision 11 is replayed.
            if (transferDiff.Task.CurrentRevision >= transferDiff.Revision)
            {
                _logger.LogInformation(
                    "TransferDiff for task {TaskId} at revision {Revision} was already applied (current revision {CurrentRevision}); removing stale row.",
                    taskId, transferDiff.Revision, transferDiff.Task.CurrentRevision);
            }
            else
            {
                var diffs = JsonSerializer.Deserialize<RestDiff[]>(transferDiff.Diff);
                var stateDiffs = DiffMapper.ToStateDiffs(diffs);
                // UpdateState opens its own context scope and saves on its own, so the new
                // revision is stored before the removals below; the destination is written as
                // Guid.Empty.
                await UpdateState(stateDiffs, taskId, StateType.RemoteState, transferDiff.Revision, transferDiff.VersionId, RevisionsStatus.SucceededAndAvailable, System.Guid.Empty);
            }

            contextScope.Context.TransferDiffs.Remove(transferDiff);
            var pending = await contextScope.Context.PendingMetadata.FirstOrDefaultAsync(p => p.TaskId == taskId);
            if (pending != null) contextScope.Context.PendingMetadata.Remove(pending);
            await contextScope.Context.SaveChangesAsync();
        }

        /// <summary>
        /// Returns whether a transfer diff row existed; pending metadata rows of the task are
        /// deleted either way.
        /// </summary>
        public async Task<bool> DiscardTransferDiff(Guid taskId)
        {
            // Hold the write lock and run both deletes inside one transaction so a reader can't observe a half-
            // discarded state (e.g. TransferDiff gone but a stale PendingMetadata.StateId left over).
            await SyncContext.WriteSemaphore.WaitAsync();
            try
            {
                using var contextScope = _syncContextFactory.CreateSyncContext(null);
                await using var tx = await contextScope.Context.Database.BeginTransactionAsync();
                // ExecuteDeleteAsync runs straight in the database without change tracking, so no
                // SaveChanges is needed; the transaction is what binds the two deletes together.
                var deleted = await contextScope.Context.TransferDiffs.Where(t => t.Task.TaskId == taskId).ExecuteDeleteAsync();
                await contextScope.Context.PendingMetadata.Where(p => p.TaskId == taskId).ExecuteDeleteAsync();
                await tx.CommitAsync();
                // If CommitAsync is never reached, disposing tx rolls back both deletes.
                return deleted > 0;
            }
            finally
            {
                SyncContext.WriteSemaphore.Release();
            }
        }

        public async Task<bool> HasTransferDiff(Guid taskId)
        {
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            return await contextScope.Context.TransferDiffs.AnyAsync(t => t.Task.TaskId == taskId);
        }

        /// <summary>
        /// Null means no transfer diff row; the cast to Guid? keeps that apart from a stored
        /// Guid.Empty.
        /// </summary>
        public async Task<Guid?> GetTransferDiffVersionId(Guid taskId)
        {
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            var versionId = await contextScope.Context.TransferDiffs
                .Where(t => t.Task.TaskId == taskId)
                .Select(t => (Guid?)t.VersionId)
                .FirstOrDefaultAsync();
            return versionId;
        }

        /// <summary>
        /// Inserts or overwrites one row keyed by the external task id rather than a SyncTask row,
        /// holding the state id and the JSON-serialized diffs.
        /// </summary>
        public async Task StorePendingMetadata(Guid taskId, Guid stateId, IEnumerable<IStateDiff> diffs)
        {
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            var list = diffs.ToList();
            var serializedDiffs = JsonSerializer.Serialize(DiffMapper.ToDiffs(list));

            var existing = await contextScope.Context.PendingMetadata.FirstOrDefaultAsync(p => p.TaskId == taskId);
            if (existing == null)
            {
                contextScope.Context.PendingMetadata.Add(new PendingMetadata
                {
                    Id = Guid.NewGuid(),
                    TaskId = taskId,
                    StateId = stateId,
                    Diff = serializedDiffs
                });
            }
            else
            {
                existing.StateId = stateId;
                existing.Diff = serializedDiffs;
            }

            await contextScope.Context.SaveChangesAsync();
        }

        /// <summary>
        /// Returns null when no row exists. A row whose JSON is null or can't be parsed still
        /// returns its StateId, with empty diffs and the flag set to true, so callers can use the
        /// state id while knowing the diffs are unusable.
        /// </summary>
        public async Task<PendingMetadataResult> GetPendingMetadata(Guid taskId)
        {
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            var row = await contextScope.Context.PendingMetadata.FirstOrDefaultAsync(p => p.TaskId == taskId);
            if (row == null) return null;

            try
            {
                var diffs = JsonSerializer.Deserialize<RestDiff[]>(row.Diff);
                // Deserialize yields null for the JSON literal null.
                if (diffs == null)
                    return new PendingMetadataResult(row.StateId, ImmutableArray<IStateDiff>.Empty, true);
                var stateDiffs = DiffMapper.ToStateDiffs(diffs).ToArray<IStateDiff>().ToImmutableArray();
                return new PendingMetadataResult(row.StateId, stateDiffs, false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "PendingMetadata for task {TaskId} could not be parsed", taskId);
                return new PendingMetadataResult(row.StateId, ImmutableArray<IStateDiff>.Empty, true);
            }
        }

        /// <summary>
        /// Bulk delete under the write semaphore; having no matching row is not an error.
        /// </summary>
        public async Task DeletePendingMetadata(Guid taskId)
        {
            await SyncContext.WriteSemaphore.WaitAsync();
            try
            {
                using var contextScope = _syncContextFactory.CreateSyncContext(null);
                await contextScope.Context.PendingMetadata.Where(p => p.TaskId == taskId).ExecuteDeleteAsync();
            }
            finally
            {
                SyncContext.WriteSemaphore.Release();
            }
        }

        /// <summary>
        /// A folder is removed only when the resolved entity's name equals the diff's name, and
        /// otherwise nothing happens. A file that can't be found is ignored.
        /// </summary>
        private async Task HandleDelete(IStateDiff stateDiff, SyncContext syncContext, Dictionary<string, SyncFolder> stateCache)
        {
            if (stateDiff.Path.IsFolder)
            {
                var folder = await syncContext.ResolveFolder(stateDiff, stateCache, true);
                if (folder.Name == stateDiff.Path.Name)
                {
                    _logger.LogDebug("Deleting folder {Folder} from state.", stateDiff.Path.FullPath);
                    syncContext.SyncFolders.Remove(folder);
                    // Dropping the cache entry stops later diffs in the batch from resolving to
                    // the removed folder.
                    stateCache.Remove(stateDiff.Path.FullPath);
                }
            }
            else
            {
                var currentFolder = await syncContext.ResolveFolder(stateDiff, stateCache);
                _logger.LogDebug("Deleting file {File} from state.", stateDiff.Path.FullPath);
                // Matches by parent id and name in the database, loading BlobTransferStates so
                // they are tracked along with the file being removed.
                var file = await syncContext.Files.AsQueryable()
                    .Include(f => f.BlobTransferStates)
                    .AsSingleQuery()
                    .Where(f => f.Parent.Id == currentFolder.Id && f.Name == stateDiff.Path.Name)
                    .FirstOrDefaultAsync();
                if (file != null)
                {
                    syncContext.Files.Remove(file);
                }
            }
        }

        /// <summary>
        /// Updates the timestamp, size and blob id of an existing file; a change for a file missing
        /// from the state falls back to HandleCreated.
        /// </summary>
        private async Task HandleChanged(IStateDiff stateDiff, SyncContext syncContext, SyncTask syncTask, Dictionary<string, SyncFolder> stateCache)
        {
            _logger.LogDebug("Changing file {File} in state.", stateDiff.Path.FullPath);
            var currentFolder = await syncContext.ResolveFolder(stateDiff, stateCache);
            // The lookup queries the database, so a file that was only added to the context
            // earlier in the same batch is not returned here.
            var file = await syncContext.Files.AsQueryable()
                .FirstOrDefaultAsync(f => f.Name == stateDiff.Path.Name && f.Parent != null && f.Parent.Id == currentFolder.Id);

            if (file == null)
            {
                _logger.LogWarning("File {File} was edited but does not exist in the state, adding it.", stateDiff.Path.FullPath);
                await HandleCreated(stateDiff, syncContext, syncTask, stateCache);
                return;
            }

            file.ChangedAt = stateDiff.FileInfo.LastModificationTimeUtc;
            file.Size = stateDiff.FileInfo.Size;
            file.BlobStoreFileId = stateDiff.FileInfo.BlobStoreFileId;
        }

        /// <summary>
        /// Adds a folder or file under the resolved parent unless one with the same name is already
        /// in the parent's loaded collection, so a repeated create diff adds nothing.
        /// </summary>
        private async Task HandleCreated(IStateDiff stateDiff, SyncContext syncContext, SyncTask syncTask, Dictionary<string, SyncFolder> stateCache)
        {
            var currentFolder = await syncContext.ResolveFolder(stateDiff, stateCache);
            if (stateDiff.Path.IsFolder)
            {
                if (currentFolder.Folders.Any(f => f.Name == stateDiff.Path.Name)) return; // folder already exists; nothing to add

                _logger.LogDebug("Adding folder {Folder}, to parent {ParentFolder} in state", stateDiff.Path.Name,
                    currentFolder.Name);
                var newFolder = new SyncFolder
                {
                    Name = stateDiff.Path.Name,
                    Parent = currentFolder,
                    SyncTask = syncTask
                };
                currentFolder.Folders.Add(newFolder);
                // Registering the new folder under its full path lets later diffs in the batch
                // resolve it before anything is saved.
                stateCache[stateDiff.Path.FullPath] = newFolder;
            }
            else
            {
                if (currentFolder.Files.Any(f => f.Name == stateDiff.FileInfo.Name)) return; // file already exists; nothing to add

                _logger.LogDebug("Adding file {File} to folder {ParentFolder} in state", stateDiff.Path.Name,
                    currentFolder.Name);
                var newFile = new SyncFile
                {
                    Name = stateDiff.FileInfo.Name,
                    ChangedAt = stateDiff.FileInfo.LastModificationTimeUtc,
                    Size = stateDiff.FileInfo.Size,
                    BlobStoreFileId = stateDiff.FileInfo.BlobStoreFileId,
                    Parent = currentFolder,
                    Task = syncTask
                };
                currentFolder.Files.Add(newFile);
            }
        }

        /// <summary>
        /// Removes the task's files, upload-in-progress markers, folders and root folder in one
        /// save; the SyncTask row stays, and is created first if it is missing.
        /// </summary>
        public async Task DeleteState(Guid taskId, StateType stateType)
        {
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            var syncTask = await contextScope.Context.GetOrCreateSyncTask(taskId, stateType);

            // These queries are passed to RemoveRange unexecuted; RemoveRange enumerates them,
            // which loads the entities to delete.
            var files = contextScope.Context.Files.AsQueryable()
                .Include(f => f.BlobTransferStates)
                .AsSingleQuery()
                .Where(f => f.Task == syncTask);
            contextScope.Context.Files.RemoveRange(files);

            var uploadRevisionInProgress = contextScope.Context.UploadRevisionInProgress.AsQueryable().Where(x => x.TaskId == taskId);
            contextScope.Context.RemoveRange(uploadRevisionInProgress);

            var folders = contextScope.Context.SyncFolders.AsQueryable().Where(f => f.SyncTask == syncTask);
            contextScope.Context.SyncFolders.RemoveRange(folders);

            contextScope.Context.SyncFolders.Remove(syncTask.Root);

            await contextScope.Context.SaveChangesAsync();
        }

        /// <summary>
        /// Kept as JSON in a file named after the type, beside the database.
        /// </summary>
        public T Read<T>() where T : new()
        {
            // A missing file yields new T(); a file whose JSON is the literal null yields null.
            var path = $"{typeof(T).Name}.json";
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : new T();
        }

        /// <summary>
        /// Overwrites the whole file on each call, under the same name Read looks for.
        /// </summary>
        public void Write<T>(T value) => File.WriteAllText($"{typeof(T).Name}.json", JsonSerializer.Serialize(value));

        /// <summary>
        /// Clears the whole table for every task, not just one.
        /// </summary>
        public async Task DeleteAllMaintenanceTopKeyExternalKeys(CancellationToken cancellationToken)
        {
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            await SyncContext.WriteSemaphore.WaitAsync(cancellationToken);
            try
            {
                await contextScope.Context.MaintenanceTopKeyExternalKeys.ExecuteDeleteAsync(cancellationToken);
            }
            finally
            {
                SyncContext.WriteSemaphore.Release();
            }
        }

        /// <summary>
        /// Updates files of every task; rows already holding the value are filtered out, so only
        /// differing rows are written.
        /// </summary>
        public async Task SetAllFilesCleanupProcessedTo(bool newCleanupProcessedValue, CancellationToken cancellationToken)
        {
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            await SyncContext.WriteSemaphore.WaitAsync(cancellationToken);
            try
            {
                contextScope.Context.Files.Where(f => f.CleanupProcessed != newCleanupProcessedValue)
                    .ExecuteUpdate(setters => setters.SetProperty(f => f.CleanupProcessed, newCleanupProcessedValue));
            }
            finally
            {
                SyncContext.WriteSemaphore.Release();
            }
        }

        /// <summary>
        /// An empty fileIds list matches no rows and changes nothing.
        /// </summary>
        public async Task SetFilesCleanupProcessedTo(IList<Guid> fileIds, bool newCleanupProcessedValue, CancellationToken cancellationToken)
        {
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            await SyncContext.WriteSemaphore.WaitAsync(cancellationToken);
            try
            {
                contextScope.Context.Files.Where(f => fileIds.Contains(f.Id))
                    .ExecuteUpdate(setters => setters.SetProperty(f => f.CleanupProcessed, newCleanupProcessedValue));
            }
            finally
            {
                SyncContext.WriteSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns the number of deleted file rows, or 0 when the task row doesn't exist; this
        /// method does not create that row.
        /// </summary>
        public async Task<int> RemoveFilesWithoutBlobStoreFileId(Guid taskId, StateType stateType, CancellationToken cancellationToken)
        {
            await SyncContext.WriteSemaphore.WaitAsync(cancellationToken);
            try
            {
                using var contextScope = _syncContextFactory.CreateSyncContext(null);
                var syncTask = await contextScope.Context.SyncTasks.FirstOrDefaultAsync(t => t.TaskId == taskId && t.RevisionStateType == stateType, cancellationToken);
                if (syncTask == null)
                {
                    return 0;
                }

                var deleted = await contextScope.Context.Files
                    .Where(f => f.Task.Id == syncTask.Id && f.BlobStoreFileId == null)
                    .ExecuteDeleteAsync(cancellationToken);
                return deleted;
            }
            finally
            {
                SyncContext.WriteSemaphore.Release();
            }
        }
    }
}
