/*
 * Sends a task's scanned differences to the server's state service and, on success, records the
 * transferred diff locally before replying to the requester. Each difference is copied into a
 * TransmissionStateDiff with a freshly generated identifier and passed with the task id and state
 * id to TransferState. An error result or any exception yields SendMetadataFailed. On success the
 * diff is stored under the returned revision and version id, the pending metadata is removed if
 * possible, and SendMetadataCompleted carries the revision back. The actor stops itself after one
 * message.
 */
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Synchronizer.Services.StateService;
using LorriNo.Sync.Synchronizer.Services.StateService.Domain;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Actors.Source.SendMetadata;

public sealed class SendMetadataActor : ReceiveActor
{
    private readonly IStateService _stateService;
    private readonly IStateStore _stateStore;
    private ILoggingAdapter _log = Context.GetLogger();

    public SendMetadataActor(IStateService stateService, IStateStore stateStore)
    {
        _stateService = stateService;
        _stateStore = stateStore;
        ReceiveAsync<SendMetadataMessages.SendMetadata>(HandleTransmitDiff);
    }

    private async Task HandleTransmitDiff(SendMetadataMessages.SendMetadata message)
    {
        var sender = Sender;
        var self = Self;
        var context = Context;

        _log = _log
            .WithContext("ConfigurationName", message.Configuration.Name)
            .WithContext("ConfigurationId", message.Configuration.TaskId);

        try
        {
            _log.Info("Transmitting new state for task to the server");

            // A new Guid is generated per entry, so sending the same difference twice gives it two
            // different identifiers.
            var differences = message.Differences.Select(f => new TransmissionStateDiff
            {
                ChangeType = f.ChangeType,
                FileInfo = f.FileInfo,
                Path = f.Path,
                UniqueFileIdentifier = Guid.NewGuid()
            }).ToList();


            TransferStateResult result =
                await _stateService.TransferState(message.Configuration.TaskId, message.StateId, differences);

            // An error result is a soft failure: nothing is stored locally, and the pending
            // metadata is left in place.
            if (result.IsError)
            {
                _log.Warning("Failed to transmit the current state to the server; will try again later...");
                sender.Tell(new SendMetadataMessages.SendMetadataFailed("Failed to transmit state to server"));
                return;
            }

            LogFilesInDiff(message.Differences, result.Revision);
            _log.Info("State for task transmitted to the server successfully with revisionNumber: {RevisionNumber}",
                result.Revision);

            // The local record is written before the pending metadata is deleted. If this call
            // throws, the outer catch reports failure even though the server has already accepted
            // the state.
            await _stateStore.StoreTransferDiff(message.Configuration.TaskId, message.Differences, result.Revision,
                result.VersionId);

            // A failed delete is only logged, so the requester still receives
            // SendMetadataCompleted.
            try
            {
                await _stateStore.DeletePendingMetadata(message.Configuration.TaskId);
            }
            catch (Exception ex)
            {
                _log.Warning(ex,
                    "Failed to delete PendingMetadata for {TaskId}; row will be cleaned up on commit",
                    message.Configuration.TaskId);
            }

            sender.Tell(new SendMetadataMessages.SendMetadataCompleted(result.Revision));
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Failed to transmit state to server");
            sender.Tell(new SendMetadataMessages.SendMetadataFailed(ex.Message));
        }
        finally
        {
            context.Stop(self);
        }
    }

    /// <summary>
    /// Writes one log line per difference, so log volume grows with the size of the diff.
    /// </summary>
    private void LogFilesInDiff(IEnumerable<DirectoryState.Common.Operations.Diff.IStateDiff> diff, long revision)
    {
        _log.Info("State changes in revision {RevisionNumber}:", revision);
        foreach (var fileInDiff in diff)
            _log.Info("Path: {FullPath}, ChangeType: {ChangeType}", fileInDiff.Path.FullPath, fileInDiff.ChangeType);
    }
}
