/*
 * Entity Framework helpers for sync tasks and their stored folder trees. GetOrCreateSyncTask
 * returns the task for an id and state type, creating it with an empty root folder if needed.
 * CreateStateCache seeds a path-to-folder dictionary with that root. ResolveFolder walks a diff's
 * path from the root, loading each uncached folder by name and parent into the same dictionary. It
 * throws unless CreateStateCache has already added the root entry.
 */
using System.Linq.Expressions;

using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.DirectoryState.Common.Operations.PathParts;
using LorriNo.Sync.Client.Exceptions;
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Client.Infrastructure.Model;
using LorriNo.Sync.Client.Stores.Domain;

using Microsoft.EntityFrameworkCore;

namespace LorriNo.Sync.Client.Stores
{
    public static class SyncContextExtensions
    {
        public static async Task<SyncTask> GetOrCreateSyncTask(this SyncContext context, Guid taskId, StateType stateType)
        {
            ArgumentNullException.ThrowIfNull(context);

            var syncTask = await context.SyncTasks
                .Include(t => t.Root)
                .Include(t => t.ErrorReports)
                .AsSplitQuery()
                .Where(f => f.TaskId == taskId && f.RevisionStateType == stateType)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

            if (syncTask == null)
            {
                syncTask = new SyncTask() { TaskId = taskId, RevisionStateType = stateType };
                // The root is named by the platform separator, the same string used as the root
                // key in the state cache.
                var root = new SyncFolder { Name = Path.DirectorySeparatorChar.ToString() };
                syncTask.Root = root;
                context.SyncTasks.Add(syncTask);
                // Saving at once gives the root its database Id, which CreateStateCache queries
                // by.
                await context.SaveChangesAsync().ConfigureAwait(false);
            }

            return syncTask;
        }

        public static async Task<Dictionary<string, SyncFolder>> CreateStateCache(this SyncContext syncContext, SyncTask syncTask)
        {
            ArgumentNullException.ThrowIfNull(syncContext);

            Dictionary<string, SyncFolder> stateCache = [];

            var syncFolder = await syncContext.SyncFolders
                .Include(f => f.Files)
                .Include(f => f.Folders)
                .AsSplitQuery()
                .Where(f => f.Id == syncTask.Root.Id)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

            stateCache[Path.DirectorySeparatorChar.ToString()] = syncFolder;
            return stateCache;
        }

        /// <summary>
        /// Returns the folder that holds the diff's item; with keepLastPathItem, a folder diff
        /// resolves to the folder itself instead of its parent.
        /// </summary>
        public static async Task<SyncFolder> ResolveFolder(this SyncContext syncContext, IStateDiff stateDiff, Dictionary<string, SyncFolder> stateCache, bool keepLastPathItem = false)
        {
            ArgumentNullException.ThrowIfNull(syncContext);
            ArgumentNullException.ThrowIfNull(stateDiff);
            ArgumentNullException.ThrowIfNull(stateCache);

            var path = GetPath(stateDiff);

            // A folder diff's own path is not its parent's path, so this shortcut applies only to
            // files or when the last item is kept.
            if ((keepLastPathItem || !stateDiff.Path.IsFolder) && stateCache.TryGetValue(path, out var folder))
            {
                return folder;
            }

            if (!stateCache.TryGetValue(Path.DirectorySeparatorChar.ToString(), out var current))
            {
                throw new InvalidOperationException("Unable to get root folder.");
            }

            var pathParts = stateDiff.Path.PathParts();

            if (!keepLastPathItem && stateDiff.Path.IsFolder)
            {
                // Drops the folder's own name so the walk ends at its parent.
                pathParts = pathParts
                    .Take(pathParts.Count() - 1);
            }

            foreach (var pp in pathParts)
            {

                // TryGetValue sets current to null on a miss, so the parent is kept here and
                // copied into dir for the query.
                var oldCurrent = current;

                if (!stateCache.TryGetValue(pp.FullPath, out current))
                {
                    var dir = oldCurrent;

                    current = await syncContext.SyncFolders
                        .Include(f => f.Files)
                        .Include(f => f.Folders)
                        .Include(f => f.SyncTask)
                        .ThenInclude(t => t.ErrorReports)
                        .AsSplitQuery()
                        .Where(f => f.Name == pp.Name)
                        .Where(f => f.Parent == dir)
                        .FirstOrDefaultAsync()
                        .ConfigureAwait(false);

                    // Misses are cached as null too, so a repeated lookup of the same path throws
                    // again without another query.
                    stateCache[pp.FullPath] = current;
                }

                if (current == null)
                {
                    throw new ResolveFolderException("Unable to resolve parent folder", stateDiff.Path.FullPath, pp.Name, oldCurrent.Name, stateDiff);
                }
            }

            return current;
        }

        private static string GetPath(IStateDiff stateDiff)
        {
            var path = stateDiff.Path.FullPath;

            if (!stateDiff.Path.IsFolder)
            {
                // With "/" as separator, the file "a/b/c.txt" gives "a/b", and "c.txt" gives an
                // empty string, which becomes the root key below.
                path = GetDirectoryName(path);
            }

            if (string.IsNullOrEmpty(path))
            {
                path = Path.DirectorySeparatorChar.ToString();
            }

            return path;
        }

        private static string GetDirectoryName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            try
            {
                // Only the platform separator counts, so on Windows a forward slash does not split
                // the path.
                int separatorIndex = path.LastIndexOf(Path.DirectorySeparatorChar);
                if (separatorIndex < 0)
                {
                    return string.Empty;
                }

                return path[..separatorIndex];
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
