/*
 * Handles a single download request for one task. It asks the revision service for the task's
 * diffs at the requested revision and turns each one into a DownloadDiffInformation that is not
 * yet downloaded. It then replaces the task's stored diff set, saves the revision and destination
 * id, moves the destination state to CheckingLocally and replies with the diffs. An error result
 * or an exception triggers ResetTaskState before a failure reply, while cancellation only replies.
 * Whatever the outcome, the actor stops after this first message, so each request needs a fresh
 * instance.
 */
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;
using LorriNo.Sync.Rest.v2;
using LorriNo.Sync.Synchronizer.Services.DownloadRevisionService;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

namespace LorriNo.Sync.Client.Actors.Destination.DownloadRemoteState;

/// <summary>
/// Actor responsible for downloading the latest remote state (diffs) from the sync server,
/// persisting the diffs locally and returning the computed diff set to the caller.
/// </summary>
public sealed class DownloadRemoteStateActor : ReceiveActor
{
    private readonly IDownloadRevisionService _downloadRevisionService;
    private readonly IRemoteDiffStore _remoteDiffStore;
    private readonly IRemoteDiffInformationStore _remoteDiffInformationStore;
    private readonly IDestinationTaskStatusStore _destinationTaskStatusStore;
    /// <summary>
    /// Replaced in each handler call by a logger that carries the task id and name, so log lines
    /// from the handler and from ResetTaskState are tagged with the task.
    /// </summary>
    private ILoggingAdapter _log = Logging.GetLogger(Context);

    public DownloadRemoteStateActor(
        IDownloadRevisionService downloadRevisionService,
        IRemoteDiffStore remoteDiffStore,
        IRemoteDiffInformationStore remoteDiffInformationStore,
        IDestinationTaskStatusStore destinationTaskStatusStore)
    {
        _downloadRevisionService = downloadRevisionService;
        _remoteDiffStore = remoteDiffStore;
        _remoteDiffInformationStore = remoteDiffInformationStore;
        _destinationTaskStatusStore = destinationTaskStatusStore;

        ReceiveAsync<DownloadRemoteStateMessages.DownloadRemoteState>(HandleDownloadRemoteState);
    }

    /// <summary>
    /// Steps run in a fixed order: download, clear, store the diffs, store the revision
    /// information, set the state, reply. The reply is sent only after every store write has
    /// finished.
    /// </summary>
    private async Task HandleDownloadRemoteState(DownloadRemoteStateMessages.DownloadRemoteState message)
    {
        _log = Logging.GetLogger(Context)
            .WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");

        // Sender, Self and Context are copied into locals before the first await so the reply and
        // the final stop in the finally block use the values for this message.
        var replyTo = Sender;
        var self = Self;
        var context = Context;

        try
        {
            var remoteRevision = await _downloadRevisionService.DownloadRevision(message.Configuration.TaskId, message.Revision);

            // An error result from the service takes the same cleanup path as an exception, but
            // with the service's own message in the reply.
            if (remoteRevision.IsError)
            {
                _log.Warning("Download revision from server failed; {Message}. Resetting task to Idle.", remoteRevision.ErrorMessage);
                await ResetTaskState(message.Configuration.TaskId);
                replyTo.Tell(new DownloadRemoteStateMessages.DownloadRemoteStateFailed(remoteRevision.ErrorMessage));
                return;
            }

            // Every converted entry starts with IsDownloaded false. Id is not copied from the
            // server diff but is set explicitly.
            var remoteDifferences = remoteRevision.Diffs.Select(static d => new DownloadDiffInformation
            {
                ChangeType = d.ChangeType,
                FileInfo = d.FileInfo,
                IsDownloaded = false,
                IsFolder = d.IsFolder,
                Name = d.Name,
                ParentPath = d.ParentPath,
                Id = Guid.Empty
            }).ToImmutableArray();

            // Clearing first makes the store hold exactly this revision's diffs, rather than new
            // entries added to those from an earlier run.
            await _remoteDiffStore.ClearDiffForTask(message.Configuration.TaskId);
            await _remoteDiffStore.StoreDiff(message.Configuration.TaskId, remoteDifferences);

            await _remoteDiffInformationStore.StoreDiffInformation(
                message.Configuration.TaskId,
                remoteRevision.Revision,
                remoteRevision.DestinationId);

            // Reached only after both stores succeed. An exception in either one leaves the state
            // unchanged here and goes to ResetTaskState instead.
            await _destinationTaskStatusStore.SetState(message.Configuration.TaskId,
                StateType.DestinationState, DestinationState.CheckingLocally);

            replyTo.Tell(new DownloadRemoteStateMessages.DownloadRemoteStateComplete(
                remoteDifferences, remoteRevision.DestinationId, remoteRevision.Revision));
        }
        catch (OperationCanceledException)
        {
            replyTo.Tell(new DownloadRemoteStateMessages.DownloadRemoteStateFailed("Operation was cancelled"));
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error while downloading remote state. Resetting task to Idle.");
            await ResetTaskState(message.Configuration.TaskId);
            replyTo.Tell(new DownloadRemoteStateMessages.DownloadRemoteStateFailed(ex.Message));
        }
        finally
        {
            context.Stop(self);
        }
    }

    /// <summary>
    /// Clears any partially-written diff data and resets the task status back to Idle/Completed.
    /// This is best-effort: if the store calls also fail the outer error is still reported.
    /// </summary>
    private async Task ResetTaskState(Guid taskId)
    {
        // Exceptions from cleanup are logged and swallowed, so the caller still gets the failure
        // reply. If the clear fails, the state is not changed to Completed.
        try
        {
            await _remoteDiffStore.ClearDiffForTask(taskId);

            await _destinationTaskStatusStore.SetState(
                taskId,
                StateType.DestinationState,
                DestinationState.Completed);
        }
        catch (Exception cleanupEx)
        {
            _log.Warning(cleanupEx, "Failed to reset task state during error recovery for task {TaskId}", taskId);
        }
    }
}
