/*
 * A one-shot actor that writes a batch of scanned differences into the task's LocalState and
 * reports the outcome to whoever sent the request. It reads the current LocalState first only to
 * carry its revision, status and destination over unchanged into the update, passing an empty Guid
 * in the remaining position. Success replies with the same differences, any exception replies with
 * its message, and the actor stops itself in either case.
 */
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Actors.Source.SaveToLocalStore;

public sealed class SaveToLocalStoreActor : ReceiveActor
{
    private readonly IStateStore _stateStore;
    private ILoggingAdapter _log = Context.GetLogger();

    public SaveToLocalStoreActor(IStateStore stateStore)
    {
        _stateStore = stateStore;
        ReceiveAsync<SaveToLocalStoreMessages.SaveToLocalStore>(HandleSaveToLocalStore);
    }

    private async Task HandleSaveToLocalStore(SaveToLocalStoreMessages.SaveToLocalStore message)
    {
        // Sender, Self and Context are captured up front so that the replies and the stop after
        // the awaits use this message's requester and actor.
        var sender = Sender;
        var self = Self;
        var context = Context;

        // A null configuration name is logged as "Unnamed" rather than as an empty value.
        _log = Context.GetLogger()
            .WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");

        try
        {
            // The scanned changes go into LocalState, which keeps its revision; the diff against
            // the server's state is made from it afterwards.
            var current = await _stateStore.GetCurrentState(message.Configuration.TaskId, StateType.LocalState, fetchFolderState: false);
            await _stateStore.UpdateState(message.Differences, message.Configuration.TaskId, StateType.LocalState,
                current.Revision, Guid.Empty, current.Status, current.DestinationId);
            sender.Tell(new SaveToLocalStoreMessages.SaveToLocalStoreCompleted(message.Differences));
        }
        catch (Exception e)
        {
            sender.Tell(new SaveToLocalStoreMessages.SaveToLocalStoreFailed(e.Message));
        }
        finally
        {
            // Stopping in finally means each instance handles exactly one request, so a new actor
            // is needed for every save.
            context.Stop(self);
        }
    }
}
