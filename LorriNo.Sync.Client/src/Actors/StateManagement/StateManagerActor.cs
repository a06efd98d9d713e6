/*
 * Deletes stored task state through IStateStore and retries any failed deletion after ten seconds
 * with a single-shot timer. A delete-all request removes four state types in sequence and then
 * replies with DeleteAllStatesCompleted. A single-state delete sends no reply. Timers is assigned
 * by Akka through IWithTimers before messages are handled.
 */
using System;
using System.Threading.Tasks;
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Stores;

namespace LorriNo.Sync.Client.Actors.StateManagement;

public sealed class StateManagerActor : ReceiveActor, IWithTimers
{

    private readonly ILoggingAdapter _log = Context.GetLogger();

    private readonly IStateStore _stateStore;

    public StateManagerActor(IStateStore stateStore)
    {
        _stateStore = stateStore;

        ReceiveAsync<StateManagerMessages.DeleteAllStates>(HandleDeleteAllStates);
        ReceiveAsync<StateManagerMessages.DeleteState>(HandleDeleteState);
    }

    public ITimerScheduler Timers { get; set; } = null!;


    private async Task HandleDeleteAllStates(StateManagerMessages.DeleteAllStates message)
    {
        // On a timer retry the Sender is not the requester, so the first sender is kept in ReplyTo
        // and reused on every retry.
        var actorRef = message.ReplyTo ?? Sender;
        try
        {
            await _stateStore.DeleteState(message.TaskId, Stores.Domain.StateType.LocalState);
            await _stateStore.DeleteState(message.TaskId, Stores.Domain.StateType.RemoteState);
            await _stateStore.DeleteState(message.TaskId, Stores.Domain.StateType.DestinationState);
            await _stateStore.DeleteState(message.TaskId, Stores.Domain.StateType.Unused);
            // Sent only after all four deletes succeed; a failure at any step retries the whole
            // sequence from LocalState.
            actorRef.Tell(new StateManagerMessages.DeleteAllStatesCompleted(message.TaskId));
        }
        catch (Exception e)
        {
            _log.Error(e, "Error deleting all states for task with id {TaskId}. Retrying in 10 seconds", message.TaskId);
            var retryMsg = message with { ReplyTo = actorRef };
            // The key is per task, so a new failure for the same task replaces its pending retry
            // instead of adding a second timer.
            Timers.StartSingleTimer(ActorNames.Timers.DeleteAllStates(message.TaskId), retryMsg, TimeSpan.FromSeconds(10));
        }
    }

    private async Task HandleDeleteState(StateManagerMessages.DeleteState message)
    {
        try
        {
            await _stateStore.DeleteState(message.TaskId, message.StateType);
        }
        catch (Exception e)
        {
            _log.Error(e, "Error deleting state {StateType} for task with id {TaskId}. Retrying in 10 seconds", message.StateType, message.TaskId);
            // No reply is sent for a single-state delete, and this timer key is per task and
            // state type, so retries for different state types of a task are kept apart.
            Timers.StartSingleTimer((ActorNames.Timers.DeleteStates(message.TaskId), message.StateType), message, TimeSpan.FromSeconds(10));
        }
    }
}
