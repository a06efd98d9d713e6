/*
 * Downloads again, one by one, the blobs whose transfer failed, pulling each through the blob
 * transfer service under a three-hour limit linked to the parent token. The first failure ends the
 * pass and hands off to ScheduleRetryOrFail, which starts a single timer; its RetryRedownload
 * message makes the actor send the stored message back to itself, so the whole list is pulled
 * again. _retryCount and _currentMessage carry over between these passes within one actor
 * instance. An empty list, full success, cancellation or exhausted retries each reply to the
 * message's ReplyTo and then stop the actor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;

namespace LorriNo.Sync.Client.Actors.Destination.RedownloadFailedBlobs;

public sealed class RedownloadFailedBlobsActor : ReceiveActor, IWithTimers
{
    /// <summary>
    /// Counts total passes, not extra ones: the third failure gives up, so the list is attempted at
    /// most three times.
    /// </summary>
    private const int MaxRetries = 3;

    private static readonly TimeSpan InitialRetryDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan SubsequentRetryDelay = TimeSpan.FromSeconds(30);

    private readonly IFileStore _fileStore;
    private readonly IBlobTransferSyncService _blobTransferSyncService;
    private readonly CancellationToken _parentToken;
    /// <summary>
    /// Replaced at the start of each handled message so that log entries carry the task id and
    /// name.
    /// </summary>
    private ILoggingAdapter _log = Logging.GetLogger(Context);
    private int _retryCount;
    /// <summary>
    /// Set on every pass; the retry handler and ScheduleRetryOrFail read it after a failure, so it
    /// must hold the message being retried.
    /// </summary>
    private RedownloadFailedBlobsMessages.RedownloadFailedBlobs? _currentMessage;

    public RedownloadFailedBlobsActor(IFileStore fileStore, CancellationToken cancellationToken, IBlobTransferSyncService blobTransferSyncService)
    {
        _fileStore = fileStore;
        _parentToken = cancellationToken;
        _blobTransferSyncService = blobTransferSyncService;
        ReceiveAsync<RedownloadFailedBlobsMessages.RedownloadFailedBlobs>(HandleRedownloadFailedBlobs);
        // The resent message re-enters HandleRedownloadFailedBlobs with _retryCount unchanged,
        // which is how attempts are counted across passes.
        Receive<RetryRedownload>(_ =>
        {
            // Re-send the original message to ourselves for retry
            Self.Tell(_currentMessage!);
        });
    }

    public ITimerScheduler Timers { get; set; } = null!;

    private async Task
        HandleRedownloadFailedBlobs(RedownloadFailedBlobsMessages.RedownloadFailedBlobs message)
    {
        // A null configuration name is logged as "Unnamed".
        _log = Logging.GetLogger(Context).WithContext(LogContextProperties.ConfigurationId, message.Configuration.TaskId)
            .WithContext(LogContextProperties.ConfigurationName, message.Configuration.Name ?? "Unnamed");
        _currentMessage = message;
        // Self and Context are copied into locals before any await, and these copies are what the
        // helper methods receive.
        var self = Self;
        var context = Context;

        try
        {
            var tickTimeout = TimeSpan.FromHours(3);
                
            // Cancellation comes from the parent token or after three hours, whichever happens
            // first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_parentToken);
            cts.CancelAfter(tickTimeout);
            var cancellationToken = cts.Token;
            
            if (message.FailedBlobStoreFileIds.IsDefaultOrEmpty)
            {
                _log.Debug("No failed blobs to redownload for task {TaskId}", message.Configuration.TaskId);
                // Replies go to ReplyTo instead of Sender because on a retry the message was sent
                // by the actor itself.
                _currentMessage.ReplyTo.Tell(new RedownloadFailedBlobsMessages.RedownloadFailedBlobsComplete());
                StopSelf(self, context);
                return;
            }
            
            _log.Info(
                "Redownloading {Count} failed blobs for task {TaskId} (attempt {Attempt}/{MaxRetries})",
                message.FailedBlobStoreFileIds.Length,
                message.Configuration.TaskId,
                _retryCount + 1,
                MaxRetries);

            var ctsBlobSync = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            foreach (var blobStoreFileId in message.FailedBlobStoreFileIds)
            {
                if (ctsBlobSync.IsCancellationRequested)
                {
                    break;
                }

                // Awaited outside the inner try, so a failure here reaches the outer general
                // catch, which also schedules a retry.
                var fileSize = await _fileStore.GetFileSizeFromBlobTransferId(blobStoreFileId);
                var correlationId = Guid.NewGuid();
                _log.Debug("Redownloading blob {BlobStoreFileId} (size: {FileSize}) with correlation {CorrelationId}", blobStoreFileId, fileSize, correlationId);

                try
                {
                    // No progress handler is attached, so reported progress is ignored.
                    var progress = new Progress<long>();

                    // Pushes the task id into Serilog's ambient context so log entries written
                    // during Pull also carry it.
                    using (Serilog.Context.LogContext.PushProperty(LogContextProperties.ConfigurationId, message.Configuration.TaskId))
                    {
                        var report =
                            await _blobTransferSyncService.Pull(blobStoreFileId, correlationId, progress,
                                cancellationToken);

                        _log.Debug("Successfully redownloaded blob {BlobStoreFileId}, TotalBytes: {TotalBytes}", blobStoreFileId, report.TotalBytes);
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    _log.Warning("An error occurred while redownloading blob {BlobStoreFileId}; {ErrorMessage}",
                        blobStoreFileId, e.Message);
                    if (!ctsBlobSync.IsCancellationRequested)
                    {
                        ctsBlobSync.Cancel();
                    }

                    // The retry resends the whole message, so blobs that were already downloaded
                    // in this pass are pulled again.
                    ScheduleRetryOrFail($"Failed to redownload blob {blobStoreFileId}; Error: {e.Message}", self,
                        context);
                    return;
                }
            }

            _log.Info("Successfully redownloaded all {Count} failed blobs for task {TaskId}",
                message.FailedBlobStoreFileIds.Length,
                message.Configuration.TaskId);

            _currentMessage.ReplyTo.Tell(new RedownloadFailedBlobsMessages.RedownloadFailedBlobsComplete());
            StopSelf(self, context);
        }
        catch (OperationCanceledException)
        {
            // If the parent token is still live, the cancellation came from the three-hour limit;
            // in both cases the result is Failed with no retry.
            if (!_parentToken.IsCancellationRequested)
            {
                // timeout
                _log.Error("RedownloadFailedBlobs timed out after 3 hours");
            }

            _currentMessage.ReplyTo.Tell(new RedownloadFailedBlobsMessages.RedownloadFailedBlobsFailed("Operation was cancelled"));
            StopSelf(self, context);
        }
        catch (Exception e)
        {
            _log.Error(e, "An error occurred while redownloading failed blobs for task {TaskId}",
                message.Configuration.TaskId);
            ScheduleRetryOrFail(e.Message, self, context);
        }
    }

    /// <summary>
    /// Example: the first failure makes _retryCount 1 and waits 15 s, the second makes it 2 and
    /// waits 30 s, and the third makes it 3, which reaches MaxRetries and replies Failed.
    /// </summary>
    private void ScheduleRetryOrFail(string errorMessage, IActorRef self, IActorContext context)
    {
        _retryCount++;

        if (_retryCount >= MaxRetries)
        {
            _log.Warning("Max retries ({MaxRetries}) reached for redownloading failed blobs. Giving up.",
                MaxRetries);
            _currentMessage!.ReplyTo.Tell(new RedownloadFailedBlobsMessages.RedownloadFailedBlobsFailed(errorMessage));
            StopSelf(self, context);
            return;
        }

        var delay = _retryCount == 1 ? InitialRetryDelay : SubsequentRetryDelay;
        _log.Info("Scheduling retry {RetryCount}/{MaxRetries} in {Delay}s", _retryCount, MaxRetries,
            delay.TotalSeconds);

        // Akka replaces a pending single timer that has the same key, so at most one retry is
        // queued.
        Timers.StartSingleTimer("retry-redownload", new RetryRedownload(), delay);
    }

    private void StopSelf(IActorRef self, IActorContext context)
    {
        context.Stop(self);
    }

    /// <summary>
    /// A private marker message, so only this actor's own timer can trigger a retry.
    /// </summary>
    private sealed record RetryRedownload;
}
