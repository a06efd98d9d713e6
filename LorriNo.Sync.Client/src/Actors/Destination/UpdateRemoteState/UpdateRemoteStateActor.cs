/*
 * A one-shot actor that records a set of download diffs as the destination state in the state
 * store. It stores them under the given remote revision and destination id with the status InSync,
 * replies completed or failed, and then stops itself. Any exception is logged and returned to the
 * sender as its message.
 */
using System.Collections.Immutable;
using Akka.Actor;
using Akka.Event;
using Akka.Hosting;
using LorriNo.Sync.Client.Actors.Destination.UpdateDestinationFolder;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;
using LorriNo.Sync.Synchronizer.Mapping;

namespace LorriNo.Sync.Client.Actors.Destination.UpdateRemoteState;

public sealed class UpdateRemoteStateActor : ReceiveActor
{
    private readonly IStateStore _stateStore;
    private ILoggingAdapter _log = Context.GetLogger();

    public UpdateRemoteStateActor(IStateStore stateStore)
    {
        _stateStore = stateStore;
        
        ReceiveAsync<UpdateRemoteStateMessages.UpdateRemoteState>(HandleUpdateRemoteState);
    }

    private async Task HandleUpdateRemoteState(UpdateRemoteStateMessages.UpdateRemoteState message)
    {
        _log = Context.GetLogger().WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");
        var sender = Sender;
        var self = Self;
        var ctx = Context;
        try
        {
            var diffs = DiffMapper.ToTransmissionStateDiffs(message.Diffs);
            // Diffs are converted to their transmission form first, so a mapping error is also
            // caught below and reported as a failure.
            await _stateStore.UpdateState(diffs,
                message.Configuration.TaskId, StateType.DestinationState, message.RemoteRevision, Guid.Empty,
                RevisionsStatus.InSync, message.RemoteDestinationId);
            sender.Tell(new UpdateRemoteStateMessages.UpdateRemoteStateCompleted());
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error while updating remote state");
            sender.Tell(new UpdateRemoteStateMessages.UpdateRemoteStateFailed(ex.Message));
        }
        finally
        {
            // Stopping in finally means the actor stops after success and after failure alike.
            ctx.Stop(self);
        }
    }
}

#region Messages
    /// <summary>
    /// The request carries the configuration, the remote revision, the destination id and the diffs
    /// to record. The reply is either Completed or Failed with the error text.
    /// </summary>
    public static class UpdateRemoteStateMessages {
	public sealed record UpdateRemoteState(ISyncConfiguration Configuration, long RemoteRevision, Guid RemoteDestinationId, ImmutableArray<DownloadDiffInformation> Diffs);
    public sealed record UpdateRemoteStateCompleted();
    public sealed record UpdateRemoteStateFailed(string Error);
    }
#endregion Messages
