/*
 * A one-shot actor: it handles a single update request, applies the stored destination state to
 * the configured folder, replies to the sender with the per-change results or a failure message,
 * and then stops itself. The work runs under a token linked to the caller's token that also
 * cancels after 60 minutes. SMB errors are additionally reported to the error-reporting actor.
 */
using Akka.Actor;
using Akka.Event;
using Akka.Hosting;
using LanvoTec.IO.FileSystem.Samba;
using LorriNo.Sync.Client.Actors.ErrorReporting;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;
using LorriNo.Sync.Rest.v2;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Actors.Destination.UpdateDestinationFolder;

public sealed class UpdateDestinationFolderActor : ReceiveActor
{
    private readonly IRetrieveService _retrieveService;
    private readonly IFolderStateWriter _folderStateWriter;
    private readonly IStateStore _stateStore;
    private readonly IActorRef _errorReportingActor;
    private ILoggingAdapter _log = Context.GetLogger();

    private readonly CancellationToken _parentToken;
    private readonly CancellationTokenSource _cts;
    private readonly CancellationToken _cancellationToken;

    public UpdateDestinationFolderActor(
        IRetrieveService retrieveService,
        IFolderStateWriter folderStateWriter,
        IStateStore stateStore,
        IActorRegistry actorRegistry,
        CancellationToken cancellationToken)
    {
        _retrieveService = retrieveService;
        _folderStateWriter = folderStateWriter;
        _stateStore = stateStore;
        _errorReportingActor = actorRegistry.Get<ErrorReportingActor>();

        _parentToken = cancellationToken;
        // The linked source cancels when either the caller's token cancels or 60 minutes pass.
        // Checking _parentToken later tells these two cases apart.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _cts.CancelAfter(TimeSpan.FromMinutes(60));
        _cancellationToken = _cts.Token;

        ReceiveAsync<UpdateDestinationFolderActorMessages.UpdateDestinationFolder>(HandleUpdateDestinationFolder);
    }

    /// <summary>
    /// Cancelling on stop ends any work still running under the token before the source is
    /// disposed.
    /// </summary>
    protected override void PostStop() {
        _cts.Cancel();
        _cts.Dispose();
    }

    private async Task HandleUpdateDestinationFolder(UpdateDestinationFolderActorMessages.UpdateDestinationFolder message)
    {
        _log = Context.GetLogger().WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");
        // These values are captured before the first await, so the reply and the stop act on this
        // message's sender and this actor.
        var sender = Sender;
        var self = Self;
        var ctx = Context;
        try
        {
            var currentRemoteState = await _stateStore.GetCurrentState(message.Configuration.TaskId, StateType.DestinationState);
            var results = await _folderStateWriter.ApplyState(message.Configuration, currentRemoteState.State, message.FolderStructureItems, _retrieveService, _log.ToILogger(), _cancellationToken);
            sender.Tell(new UpdateDestinationFolderActorMessages.UpdateDestinationFolderCompleted([.. results]));
        }
        catch (OperationCanceledException)
        {
            // If the parent token was not cancelled, the cancellation came from the 60-minute
            // limit, so only that case is logged as a timeout. The sender gets the same failure
            // reply either way.
            if (!_parentToken.IsCancellationRequested)
                _log.Error("UpdateDestinationFolder timed out after 60 minutes");
            sender.Tell(new UpdateDestinationFolderActorMessages.UpdateDestinationFolderFailed("Operation was cancelled"));
        }
        catch (Samba2Exception ex)
        {
            _log.Error(ex, "Error while updating destination folder");

            // With FolderStateWriter, per-change SMB errors are caught inside ApplyState. A
            // Samba2Exception here therefore comes from steps outside the change loop, such as
            // opening the share or reading the current state.
            var (taskErrorCode, errorType) = SambaTaskErrorMapper.Map(ex.Status);
            _errorReportingActor.Tell(new ErrorReportingMessages.ReportTaskError(
                message.Configuration.TaskId, IsSource: false, taskErrorCode, errorType, ex.GetFormattedMessage(), ex.Message));

            sender.Tell(new UpdateDestinationFolderActorMessages.UpdateDestinationFolderFailed(ex.Message));
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error while updating destination folder");
            sender.Tell(new UpdateDestinationFolderActorMessages.UpdateDestinationFolderFailed(ex.Message));
        }
        finally
        {
            // The actor stops after every outcome, so each update needs a new actor instance.
            ctx.Stop(self);
        }
    }
}
