/*
 * Polls until a task's blob transfer has finished, then reports to the owner named in the request.
 * Each poll first checks cancellation, then asks the blob transfer store whether blobs are still
 * transferring. Once they are not, it asks the sync state service whether the remote state still
 * awaits malware scanning and sends TransferJobComplete with that flag. While transfers are
 * ongoing, the same request is re-sent to this actor after five seconds; an unexpected error waits
 * one minute instead. Cancellation yields TransferJobFailed, and the actor stops only after
 * reporting completion or cancellation.
 */
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Actors.Source.TransferFiles;

public sealed class WaitForTransferJobCompleteActor : ReceiveActor, IWithTimers
{
    private readonly IBlobTransferStateStore _blobTransferStateStore;
    private readonly ISyncStateService _syncStateService;
    /// <summary>
    /// This token, supplied by the creator, ends the polling loop and is also passed to both store
    /// calls.
    /// </summary>
    private readonly CancellationToken _cancellationToken;
    private ILoggingAdapter _log = Context.GetLogger();

    public WaitForTransferJobCompleteActor(IBlobTransferStateStore blobTransferStateStore, ISyncStateService syncStateService, CancellationToken cancellationToken)
    {
        _blobTransferStateStore = blobTransferStateStore;
        _syncStateService = syncStateService;
        _cancellationToken = cancellationToken;

        ReceiveAsync<WaitForTransferJobCompleteMessages.WaitForTransferJobComplete>(
            HandleWaitForTransferJobComplete);
    }

    /// <summary>
    /// Akka sets this because the class implements IWithTimers. Each poll schedules the next one
    /// with a single-shot timer.
    /// </summary>
    public ITimerScheduler Timers { get; set; }

    private async Task HandleWaitForTransferJobComplete(
        WaitForTransferJobCompleteMessages.WaitForTransferJobComplete message)
    {
        // Sender is not captured, because later polls are re-delivered by the timer. Replies
        // always go to message.Owner instead.
        var self = Self;
        var context = Context;

        // The logger is rebuilt on every poll so that context fields do not pile up across the
        // repeated messages.
        _log = Context.GetLogger()
            .WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");

        try
        {
            // Checked before any store call, so a cancellation between polls ends the loop without
            // another query.
            if (_cancellationToken.IsCancellationRequested)
            {
                _log.Debug("Cancellation requested for transfer job wait on task {TaskId}", message.Configuration.TaskId);
                message.Owner.Tell(new WaitForTransferJobCompleteMessages.TransferJobFailed("Operation was cancelled"));
                context.Stop(self);
                return;
            }

            var isTransferring = await _blobTransferStateStore.IsTransferringBlobsAsync(
                message.Configuration.TaskId, _cancellationToken);
            if (!isTransferring)
            {
                // A pending scan still counts as a completed transfer. It is only passed on as a
                // flag, checked against RemoteState.
                var isMalwareScanningPending =
                    await _syncStateService.IsWaitingForMalwareScanningCompletedAsync(
                        message.Configuration.TaskId, StateType.RemoteState, _cancellationToken);

                if (isMalwareScanningPending)
                    _log.Info("Transfer complete for Task {TaskId}, waiting for malware scan to complete",
                        message.Configuration.TaskId);
                else
                    _log.Info("Transfer complete for Task {TaskId}", message.Configuration.TaskId);

                message.Owner.Tell(
                    new WaitForTransferJobCompleteMessages.TransferJobComplete(isMalwareScanningPending));
                context.Stop(self);
            }
            else
            {
                // The whole original message is re-sent under a per-task key, so the next poll
                // runs this handler again with the same owner and configuration.
                Timers.StartSingleTimer(ActorNames.Timers.CheckTransferJobComplete(message.Configuration.TaskId),
                    message, TimeSpan.FromSeconds(5));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown by either async call is handled the same way as the up-front
            // check.
            message.Owner.Tell(new WaitForTransferJobCompleteMessages.TransferJobFailed("Operation was cancelled"));
            context.Stop(self);
        }
        catch (Exception e)
        {
            // Other errors never end the wait; they only lengthen the next poll to one minute. A
            // persistent error therefore keeps polling until cancellation.
            _log.Error(e, "Error while waiting for transfer job completion. Waiting {WaitTime} minute.", 1);
            Timers.StartSingleTimer(ActorNames.Timers.CheckTransferJobComplete(message.Configuration.TaskId),
                message, TimeSpan.FromMinutes(1));
        }
    }
}
