/*
 * Reads the destination state for one task from the state store and replies with its revision,
 * destination id and state. Any exception, cancellation included, becomes a failure reply carrying
 * the exception message. The actor stops after the first message.
 */
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;
using System;

namespace LorriNo.Sync.Client.Actors.Destination.FetchLocalRevision;

/// <summary>
/// Actor responsible for loading the locally stored revision for a configuration.
/// Operates only on local persisted data — no network or filesystem calls.
/// </summary>
public sealed class FetchLocalRevisionActor : ReceiveActor
{
    private readonly IStateStore _stateStore;
    private ILoggingAdapter _log = Logging.GetLogger(Context);

    public FetchLocalRevisionActor(IStateStore stateStore)
    {
        _stateStore = stateStore;
        ReceiveAsync<FetchLocalRevisionMessages.FetchLocalRevision>(HandleFetchLocalRevision);
    }

    /// <summary>
    /// Unlike the other fetch actors, this read has no timeout or cancellation token, so it waits
    /// as long as GetCurrentState takes.
    /// </summary>
    private async System.Threading.Tasks.Task HandleFetchLocalRevision(FetchLocalRevisionMessages.FetchLocalRevision message)
    {
        _log = Logging.GetLogger(Context)
            .WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");

        var replyTo = Sender;
        var self = Self;
        var context = Context;

        try
        {
            // Asks specifically for StateType.DestinationState. The three reply fields are taken
            // from that one record.
            var localRevision = await _stateStore.GetCurrentState(message.Configuration.TaskId, StateType.DestinationState);
            replyTo.Tell(new FetchLocalRevisionMessages.FetchLocalRevisionComplete(localRevision.Revision, localRevision.DestinationId, localRevision.State));
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error fetching local revision for task {TaskId}", message.Configuration.TaskId);
            replyTo.Tell(new FetchLocalRevisionMessages.FetchLocalRevisionFailed(ex.Message));
        }
        finally
        {
            // Runs after either reply, so the actor handles exactly one request.
            context.Stop(self);
        }
    }
}
