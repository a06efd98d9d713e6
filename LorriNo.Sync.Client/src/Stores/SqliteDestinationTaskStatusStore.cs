/*
 * Reads and writes the destination state of a sync task, found by task id and state type through
 * GetOrCreateSyncTask, opening a separate disposable sync context for each call.
 */
using LorriNo.Sync.Client.Infrastructure;

namespace LorriNo.Sync.Client.Stores;

public class SqliteDestinationTaskStatusStore : IDestinationTaskStatusStore
{
    private readonly ISyncContextFactory _syncContextFactory;

    public SqliteDestinationTaskStatusStore(ISyncContextFactory syncContextFactory)
    {
        _syncContextFactory = syncContextFactory;
    }

    public async Task<DestinationState> GetState(Guid taskId, Domain.StateType stateType)
    {
        using var dbContext = _syncContextFactory.CreateSyncContext();

        var task = await dbContext.Context.GetOrCreateSyncTask(taskId, stateType);

        // If no task comes back, the caller gets the default DestinationState.
        return task?.DestinationState ?? default;
    }

    public async Task SetState(Guid taskId, Domain.StateType stateType, DestinationState state)
    {
        using var dbContext = _syncContextFactory.CreateSyncContext();

        var task = await dbContext.Context.GetOrCreateSyncTask(taskId, stateType);

        task.DestinationState = state;

        // Saves the new state before the context is disposed at method exit.
        await dbContext.Context.SaveChangesAsync();
    }
}
