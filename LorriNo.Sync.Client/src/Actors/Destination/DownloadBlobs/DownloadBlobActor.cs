/*
 * Downloads one blob for a destination sync, reports its progress and retries on failure. A
 * DownloadBlob message starts RunDownload as a task, and its DownloadResult is piped back to the
 * actor, so the outcome is handled in the mailbox rather than on the task. Success sends
 * DownloadBlobComplete to the first sender and stops the actor. A failure schedules a
 * RetryDownload timer that re-sends the saved first message, until MaxRetries is exceeded and
 * DownloadBlobFailed is sent instead. The cancellation source created in PreStart is cancelled on
 * stop, so an in-flight pull is asked to end with the actor.
 */
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Actors.Destination.DownloadBlobs.Reporters;
using LorriNo.Sync.Client.Stores;
using IBlobTransferSyncService = LorriNo.Sync.Client.Common.IBlobTransferSyncService;

namespace LorriNo.Sync.Client.Actors.Destination.DownloadBlobs;

public sealed class DownloadBlobActor : ReceiveActor, IWithTimers
{
    /// <summary>
    /// Counts retries after the first attempt: failures 1 to 5 each schedule a retry and the sixth
    /// failure gives up, so at most six attempts run.
    /// </summary>
    private const int MaxRetries = 5;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    private readonly ISyncDownloadReporter _syncDownloadReporter;
    private readonly IRemoteDiffStore _remoteDiffStore;
    private readonly IBlobTransferSyncService _blobTransferSyncService;

    private CancellationTokenSource _cts = null!;
    private ILoggingAdapter _log = Logging.GetLogger(Context);
    private IActorRef _replyTo = ActorRefs.Nobody;
    private int _retryCount;

    /// <summary>
    /// Set only by the first DownloadBlob; retries resend this same message, and the null check
    /// keeps the original reply target and log context.
    /// </summary>
    private DownloadBlobMessages.DownloadBlob? _currentMessage;

    public ITimerScheduler Timers { get; set; } = null!;

    public DownloadBlobActor(
        ISyncDownloadReporter syncDownloadReporter,
        IRemoteDiffStore remoteDiffStore,
        IBlobTransferSyncService blobTransferSyncService)
    {
        _syncDownloadReporter = syncDownloadReporter;
        _remoteDiffStore = remoteDiffStore;
        _blobTransferSyncService = blobTransferSyncService;

        // Fire-and-forget: no Tell(Sender) in handler — result is piped back
        Receive<DownloadBlobMessages.DownloadBlob>(HandleDownloadBlob);
        Receive<DownloadResult>(HandleDownloadResult);
        // Resends the saved message with _replyTo as sender, so a retry goes through
        // HandleDownloadBlob exactly like the first attempt.
        Receive<RetryDownload>(_ => Self.Tell(_currentMessage!, _replyTo));
    }

    protected override void PreStart()
    {
        _cts = new CancellationTokenSource();
    }

    protected override void PostStop()
    {
        Timers.CancelAll();
        // Cancels the token given to RunDownload, so a pull still running is asked to stop along
        // with the actor.
        _cts.Cancel();
        _cts.Dispose();
    }

    // Kicks off the download as a background task, keeping the actor mailbox free.
    private void HandleDownloadBlob(DownloadBlobMessages.DownloadBlob message)
    {
        if (_currentMessage is null)
        {
            _currentMessage = message;
            _replyTo = Sender;
            _log = _log.WithContext("ConfigurationId", message.TaskId);
        }
        // Not awaited: the task runs while the actor keeps processing messages, and PipeTo
        // delivers its DownloadResult back as a message.
        RunDownload(message, _cts.Token).PipeTo(Self);
    }

    private async Task<DownloadResult> RunDownload(
        DownloadBlobMessages.DownloadBlob message,
        CancellationToken ct)
    {
        try
        {
            using (Serilog.Context.LogContext.PushProperty("ConfigurationId", message.TaskId))
            {
                // A new client id for each attempt, so every retry pulls as a fresh sync client.
                var clientId = Guid.NewGuid();
                var blobStoreFileId = message.File.FileInfo.BlobStoreFileId;

                // Reports offset 0 before pulling, so the file shows as started before any byte
                // arrives.
                _syncDownloadReporter.FileProgress(
                    destinationId: message.TaskId,
                    downloadSessionId: message.DownloadId,
                    fileId: blobStoreFileId,
                    offset: 0,
                    logger: _log.ToILogger(),
                    cancellationToken: ct);

                var progressCallback = new Progress<long>(p =>
                {
                    _syncDownloadReporter.FileProgress(
                        destinationId: message.TaskId,
                        downloadSessionId: message.DownloadId,
                        fileId: blobStoreFileId,
                        offset: p,
                        logger: _log.ToILogger(),
                        cancellationToken: ct);
                });

                var syncResult = await _blobTransferSyncService.Pull(
                    blobFileId: blobStoreFileId,
                    syncClientId: clientId,
                    progressCallback: progressCallback,
                    stoppingToken: ct);

                // Runs only after Pull returns without throwing; if marking or FileComplete
                // throws, the whole attempt counts as failed and is retried, pull included.
                await _remoteDiffStore.MarkAsDownloaded(message.TaskId, message.File);

                await _syncDownloadReporter.FileComplete(
                    destinationId: message.TaskId,
                    downloadSessionId: message.DownloadId,
                    fileId: blobStoreFileId,
                    offset: syncResult.TotalBytes,
                    logger: _log.ToILogger(),
                    cancellationToken: ct);

                return new DownloadSucceeded();
            }
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, becomes DownloadFailed, so the task never
            // faults and the retry decision stays in ScheduleRetryOrFail.
            _log.Warning("An error occurred while syncing the blob; {ErrorMessage}", ex.Message);
            return new DownloadFailed(ex.Message);
        }
    }

    private void HandleDownloadResult(DownloadResult result)
    {
        switch (result)
        {
            case DownloadSucceeded:
                _replyTo.Tell(new DownloadBlobMessages.DownloadBlobComplete());
                Context.Stop(Self);
                break;
            case DownloadFailed failed:
                ScheduleRetryOrFail(failed.ErrorMessage);
                break;
        }
    }

    private void ScheduleRetryOrFail(string errorMessage)
    {
        _retryCount++;
        if (_retryCount > MaxRetries)
        {
            _log.Warning("Max retries ({MaxRetries}) reached for downloading blob. Giving up.", MaxRetries);
            _replyTo.Tell(new DownloadBlobMessages.DownloadBlobFailed(errorMessage));
            Context.Stop(Self);
        }
        else
        {
            _log.Info("Scheduling blob download retry {RetryCount}/{MaxRetries} in {Delay}s",
                _retryCount, MaxRetries, RetryDelay.TotalSeconds);
            // Keyed by the blob's file id; after 3 seconds the timer sends RetryDownload, which
            // the constructor's receive turns back into the saved DownloadBlob.
            Timers.StartSingleTimer(
                ActorNames.Timers.RetryDownloadBlob(_currentMessage!.File.FileInfo.BlobStoreFileId),
                new RetryDownload(),
                RetryDelay);
        }
    }

    private sealed record RetryDownload;

    private abstract record DownloadResult;
    private sealed record DownloadSucceeded : DownloadResult;
    private sealed record DownloadFailed(string ErrorMessage) : DownloadResult;
}
