using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Actors.Source.CreateDiff;

/// <summary>
/// One-shot worker: the changes that turn the server's state (RemoteState) into the folder's
/// (LocalState), kept as pending metadata under a new state id until the server has them.
/// </summary>
public sealed class CreateDiffActor : ReceiveActor
{
    private readonly ILoggingAdapter _log = Context.GetLogger();

    public CreateDiffActor(IStateStore stateStore, CancellationToken cancellationToken)
    {
        ReceiveAsync<CreateDiffMessages.CreateDiff>(async message =>
        {
            var sender = Sender;
            var self = Self;
            var context = Context;
            try
            {
                var taskId = message.Configuration.TaskId;
                var localState = await stateStore.GetCurrentState(taskId, StateType.LocalState, cancellationToken: cancellationToken);
                var remoteState = await stateStore.GetCurrentState(taskId, StateType.RemoteState, cancellationToken: cancellationToken);
                var differences = remoteState.State.Diff(localState.State).ToList();
                var stateId = Guid.NewGuid();
                if (differences.Count > 0)
                    await stateStore.StorePendingMetadata(taskId, stateId, differences);
                sender.Tell(new CreateDiffMessages.CreateDiffCompleted([.. differences], stateId));
            }
            catch (Exception e)
            {
                _log.Warning("Creating the diff failed: {Error}", e.Message);
                sender.Tell(new CreateDiffMessages.CreateDiffFailed(e.Message));
            }
            finally
            {
                context.Stop(self);
            }
        });
    }
}
