using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Actors.Source.SaveToLocalStore;

/// <summary>
/// One-shot worker that saves differences as the locally requested state and echoes them back on
/// success.
/// </summary>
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
        var sender = Sender;
        var self = Self;
        var context = Context;

        _log = Context.GetLogger()
            .WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");

        try
        {
            // Written as LocalRequested, the same state type the wait actor later checks for
            // pending malware scans.
            await _stateStore.UpdateState(message.Differences, message.Configuration.TaskId, StateType.LocalRequested);
            sender.Tell(new SaveToLocalStoreMessages.SaveToLocalStoreCompleted(message.Differences));
        }
        catch (Exception e)
        {
            sender.Tell(new SaveToLocalStoreMessages.SaveToLocalStoreFailed(e.Message));
        }
        finally
        {
            // Always stops after replying, success or failure.
            context.Stop(self);
        }
    }
}
