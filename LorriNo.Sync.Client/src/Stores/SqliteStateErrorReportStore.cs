/*
 * Stores and reads per-task synchronization error reports in an Entity Framework context made by
 * the sync context factory. Each method opens its own context scope and resolves the task row
 * through GetOrCreateSyncTask before touching ErrorReports. SetLastErrorReport writes one row per
 * report, tagged with a revision number, and flattens each path to a single string. The two
 * readers stream rows back, either for the task as a whole or for one revision, rebuilding the
 * path segments and the change-type enum.
 */
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Client.Infrastructure.Model;
using LorriNo.Sync.Client.Services.Revision;
using LorriNo.Sync.Client.Stores.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LorriNo.Sync.Client.Stores
{
    public class SqliteStateErrorReportStore: IStateErrorReportStore
    {
        private readonly ISyncContextFactory _syncContextFactory;
        private readonly ILogger<SqliteStateErrorReportStore> _logger;

        public SqliteStateErrorReportStore(ISyncContextFactory syncContextFactory,
            ILogger<SqliteStateErrorReportStore> logger)
        {
            _syncContextFactory = syncContextFactory;
            _logger = logger;
        }

        /// <summary>
        /// Returns every stored report of the task with no revision filter, so rows from all saved
        /// revisions come back together.
        /// </summary>
        public async IAsyncEnumerable<SynchronizeErrorReport> GetLastErrorReport(Guid taskId, StateType stateType)
        {
            // The scope lives until the caller finishes or disposes the enumeration, so the
            // context stays open across every yielded item.
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            var syncTask = await contextScope.Context.GetOrCreateSyncTask(taskId, stateType).ConfigureAwait(false);

            // AsNoTracking plus the anonymous projection reads only these columns and keeps no
            // change-tracking entries for the streamed rows.
            var errorReports = from e in contextScope.Context.ErrorReports.AsNoTracking()
                        where e.Task.Id == syncTask.Id
                        select new
                        {
                            e.Details,
                            e.IsFolder,
                            e.Name,
                            e.Path,
                            e.ChangeType
                        };
            await foreach (var er in errorReports.AsAsyncEnumerable())
            {
                // The stored path is split on the platform separator, reversing Path.Combine in
                // the writer: ["docs","a.txt"] becomes "docs/a.txt" on Linux and comes back as the
                // same two segments. ChangeType values 0, 1 and 2 map to Created, Changed and
                // Deleted. Any other value throws ArgumentException while the caller is iterating,
                // after earlier items have already been yielded.
                yield return new SynchronizeErrorReport()
                {
                    Details = er.Details,
                    IsFolder = er.IsFolder,
                    Name = er.Name,
                    Path = er.Path.Split(Path.DirectorySeparatorChar),
                    ChangeType = er.ChangeType switch
                    {
                        0 => DirectoryState.Common.Operations.Diff.StateChange.Created,
                        1 => DirectoryState.Common.Operations.Diff.StateChange.Changed,
                        2 => DirectoryState.Common.Operations.Diff.StateChange.Deleted,
                        _ => throw new ArgumentException("Unknown ChangeType")
                    }
                };
            }
        }

        /// <summary>
        /// Same as the overload above, but only rows whose Revision equals revisionNo are returned.
        /// </summary>
        public async IAsyncEnumerable<SynchronizeErrorReport> GetLastErrorReport(Guid taskId, StateType stateType, long revisionNo)
        {
            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            var syncTask = await contextScope.Context.GetOrCreateSyncTask(taskId, stateType).ConfigureAwait(false);

            var errorReports = from e in contextScope.Context.ErrorReports.AsNoTracking()
                where e.Task.Id == syncTask.Id && e.Revision == revisionNo
                select new
                {
                    e.Details,
                    e.IsFolder,
                    e.Name,
                    e.Path,
                    e.ChangeType
                };
            await foreach (var er in errorReports.AsAsyncEnumerable())
            {
                yield return new SynchronizeErrorReport()
                {
                    Details = er.Details,
                    IsFolder = er.IsFolder,
                    Name = er.Name,
                    Path = er.Path.Split(Path.DirectorySeparatorChar),
                    ChangeType = er.ChangeType switch
                    {
                        0 => DirectoryState.Common.Operations.Diff.StateChange.Created,
                        1 => DirectoryState.Common.Operations.Diff.StateChange.Changed,
                        2 => DirectoryState.Common.Operations.Diff.StateChange.Deleted,
                        _ => throw new ArgumentException("Unknown ChangeType")
                    }
                };
            }
        }

        public async Task SetLastErrorReport(Guid taskId, StateType stateType, long revisionNo,
            IEnumerable<SynchronizeErrorReport> exceptions)
        {
            // An empty sequence returns before any context is created, so no task lookup and no
            // save happen. The sequence is enumerated again below, so it must yield the same items
            // both times.
            if (!exceptions.Any())
                return;

            using var contextScope = _syncContextFactory.CreateSyncContext(null);
            var syncTask = await contextScope.Context.GetOrCreateSyncTask(taskId, stateType).ConfigureAwait(false);
            
            foreach (var ex in exceptions)
            {
                // ChangeType is stored as the enum's integer value, which the readers translate
                // back through their 0/1/2 mapping.
                contextScope.Context.ErrorReports.Add(new SyncErrorReport()
                {
                    ChangeType = (int) ex.ChangeType,
                    Details = ex.Details,
                    IsFolder = ex.IsFolder,
                    Name = ex.Name,
                    Path = Path.Combine(ex.Path.ToArray()),
                    Revision = revisionNo,
                    Task = syncTask,
                    FileErrorCode = ex.FileErrorCode
                });
            }

            // All added rows are committed in a single SaveChangesAsync call, so a failure there
            // saves none of this batch.
            await contextScope.Context.SaveChangesAsync().ConfigureAwait(false);
        }
    }
}
