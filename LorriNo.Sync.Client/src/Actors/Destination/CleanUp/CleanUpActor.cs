/*
 * Resets a task's destination side: it deletes the task's remote diff information, clears its
 * remote diffs, then sets its destination state back to Idle. The requester gets CleanUpComplete
 * when all three finish, or CleanUpFailed with the exception message. The actor stops itself in
 * either case, so each instance handles one message.
 */
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Actors.Destination.CleanUp;

public sealed class CleanUpActor : ReceiveActor
{
    private readonly IRemoteDiffStore _remoteDiffStore;
    private readonly IDestinationTaskStatusStore _destinationTaskStatusStore;
    private readonly IRemoteDiffInformationStore _remoteDiffInformationStore;

    private ILoggingAdapter _log = Logging.GetLogger(Context);

    public CleanUpActor(
        IRemoteDiffStore remoteDiffStore, 
        IDestinationTaskStatusStore destinationTaskStatusStore, 
        IRemoteDiffInformationStore remoteDiffInformationStore)
    {
        _remoteDiffStore = remoteDiffStore;
        _destinationTaskStatusStore = destinationTaskStatusStore;
        _remoteDiffInformationStore = remoteDiffInformationStore;
        ReceiveAsync<CleanUpMessages.CleanUp>(HandleCleanUp);
    }

    private async Task HandleCleanUp(CleanUpMessages.CleanUp message)
    {
        _log = Context.GetLogger()
            .WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");
        
        // Sender, Self and Context are captured before the awaits, so the reply and the stop below
        // use the values for the message being handled.
        var sender = Sender;
        var self = Self;
        var context = Context;

        try
        {
            // The steps run in this order and the first exception skips the rest, so the state
            // becomes Idle only after both deletions succeed.
            await _remoteDiffInformationStore.DeleteDiffInformation(message.Configuration.TaskId);
            await _remoteDiffStore.ClearDiffForTask(message.Configuration.TaskId);
            await _destinationTaskStatusStore.SetState(message.Configuration.TaskId, StateType.DestinationState, DestinationState.Idle);
            
            sender.Tell(new CleanUpMessages.CleanUpComplete());
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error while cleaning up");
            sender.Tell(new CleanUpMessages.CleanUpFailed(ex.Message));
        }
        finally
        {
            context.Stop(self);
        }
    }
}
