/*
 * Answers a single request for a task's destination state. It reads the state from the status
 * store under StateType.DestinationState and replies to the requester with
 * AcquireTaskStatusComplete, or with AcquireTaskStatusFailed carrying the exception message if
 * anything throws. It then stops itself.
 */
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Actors.Destination.AcquireTaskStatus;

public sealed class AcquireTaskStatusActor : ReceiveActor
{
    private readonly IDestinationTaskStatusStore _destinationTaskStatusStore;

    private ILoggingAdapter _log = Logging.GetLogger(Context);
    public AcquireTaskStatusActor(IDestinationTaskStatusStore destinationTaskStatusStore)
    {
        _destinationTaskStatusStore = destinationTaskStatusStore;
        ReceiveAsync<AcquireTaskStatusActorMessages.AcquireTaskStatus>(HandleAcquireTaskStatus);
    }

    private async Task HandleAcquireTaskStatus(AcquireTaskStatusActorMessages.AcquireTaskStatus message)
    {
        // Replaces the logger so every later entry for this message carries the task id and name,
        // with "Unnamed" used when the name is null.
        _log = Context
            .GetLogger()
            .WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");
        
        var sender = Sender;
        var self = Self;
        var context = Context;

        try
        {
            _log.Debug("Acquiring task status for task {TaskId}", message.Configuration.TaskId);
            var state = await _destinationTaskStatusStore.GetState(message.Configuration.TaskId, StateType.DestinationState);
                
            sender.Tell(new AcquireTaskStatusActorMessages.AcquireTaskStatusComplete(state));
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error while acquiring task status");
            sender.Tell(new AcquireTaskStatusActorMessages.AcquireTaskStatusFailed(ex.Message));
        }
        finally
        {
            // Runs after either reply, so each actor instance serves exactly one request and later
            // messages never reach this handler.
            context.Stop(self);
        }
    }
}
