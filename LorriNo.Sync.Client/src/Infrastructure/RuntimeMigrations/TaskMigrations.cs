/*
 * Rewrites the stored revision state type of a task's SyncTask rows when its configuration is not
 * a source: the local state row becomes Unused and the remote state row becomes DestinationState.
 * Each step opens its own context scope, loads the matching row with its root, changes one field
 * and saves. The first step's change therefore stays committed even if the second step fails.
 */
using LorriNo.Sync.Client.Infrastructure.Model;
using LorriNo.Sync.Client.Services.LiveLink;
using LorriNo.Sync.Client.Stores.Domain;
using Microsoft.EntityFrameworkCore;

namespace LorriNo.Sync.Client.Infrastructure.RuntimeMigrations;

public class TaskMigrations
{
    private readonly ISyncContextFactory _syncContextFactory;

    public TaskMigrations(ISyncContextFactory syncContextFactory)
    {
        _syncContextFactory = syncContextFactory;
    }

    /// <summary>
    /// Throws ArgumentNullException for a null configuration; the local step runs before the remote
    /// one.
    /// </summary>
    public async Task MigrateDestinationType(Guid taskId, SyncConfigurationDto configuration)
    {
        if (configuration == null)
            throw new ArgumentNullException(nameof(configuration));

        await MigrateLocalState(taskId, configuration).ConfigureAwait(false);
        await MigrateRemoteState(taskId, configuration).ConfigureAwait(false);
    }

    private async Task MigrateLocalState(Guid taskId, SyncConfigurationDto configuration)
    {
        using var dbContext = _syncContextFactory.CreateSyncContext();

        var localTask = await GetSyncTask(dbContext.Context, taskId, StateType.LocalState).ConfigureAwait(false);
        // A missing row or a source configuration leaves the database untouched.
        if (localTask == null || configuration.IsSource)
            return;

        localTask.RevisionStateType = StateType.Unused;

        await dbContext.Context.SaveChangesAsync().ConfigureAwait(false);
    }

    private async Task MigrateRemoteState(Guid taskId, SyncConfigurationDto configuration)
    {
        using var dbContext = _syncContextFactory.CreateSyncContext();

        var remoteTask = await GetSyncTask(dbContext.Context, taskId, StateType.RemoteState).ConfigureAwait(false);
        if (remoteTask == null || configuration.IsSource)
            return;

        remoteTask.RevisionStateType = StateType.DestinationState;
        await dbContext.Context.SaveChangesAsync().ConfigureAwait(false);
    }

    private async Task<SyncTask?> GetSyncTask(SyncContext context, Guid taskId, StateType stateType)
    {
        // Loads the first row with the given task id and state type, together with its Root;
        // returns null when none matches.
        var task = await context.SyncTasks.AsQueryable()
                        .Include(t => t.Root)
                        .AsSingleQuery()
                        .Where(f => f.TaskId == taskId && f.RevisionStateType == stateType)
                        .FirstOrDefaultAsync()
                        .ConfigureAwait(false);
        return task;
    }
}
