/*
 * Reads a sync task's current revision number and status for a task id and state type, opening a
 * new sync context for each lookup.
 */
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Client.Stores.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Stores
{
    public class SqliteStateRevisionStore : IStateRevisionStore
    {
        private readonly ISyncContextFactory _syncContextFactory;
        private readonly ILogger<SqliteStateRevisionStore> _logger;

        public SqliteStateRevisionStore(ISyncContextFactory syncContextFactory, ILogger<SqliteStateRevisionStore> logger)
        {
            _syncContextFactory = syncContextFactory;
            _logger = logger;
        }
        
        public async Task<(long RevisionNo, RevisionsStatus Status)> GetCurrentRevision(Guid taskId, StateType stateType)
        {
            // The using declaration disposes this context when the method returns, so each call
            // works on its own context and the class keeps no state between calls.
            using var dbContext = _syncContextFactory.CreateSyncContext(null);
            var task = await dbContext.Context.GetOrCreateSyncTask(taskId, stateType).ConfigureAwait(false);
            
            // The stored status is cast straight to RevisionsStatus, so its numeric value must
            // line up with that enum's members.
            return (task.CurrentRevision, (RevisionsStatus)task.Status);
        }
    }
}
