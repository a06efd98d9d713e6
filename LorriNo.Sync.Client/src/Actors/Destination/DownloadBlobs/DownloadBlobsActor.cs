/*
 * Coordinates downloading every pending file of a destination's newest revision, one child
 * DownloadBlobActor at a time, and then closes the download session. It moves through three
 * behaviours: ready accepts a DownloadBlobs request, downloading waits for each child's outcome,
 * and completing handles timed retries of the final DownloadComplete call. The request's
 * differences are filtered to files still to fetch, the reporter connects and opens a session
 * whose id goes to every child, and files are dispatched in list order by _nextFileIndex. One
 * child failure fails the whole request; DownloadComplete failures are retried with growing
 * delays, and success marks the destination task Completed before replying.
 */
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Actors.Destination.DownloadBlobs.Reporters;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;
using ISyncConfiguration = LorriNo.Sync.Client.Common.ISyncConfiguration;

namespace LorriNo.Sync.Client.Actors.Destination.DownloadBlobs;

public sealed class DownloadBlobsActor : ReceiveActor, IWithTimers
{
    /// <summary>
    /// Grows by 3 seconds per attempt, capped at MaxCompleteRetries seconds: attempt 1 waits 3s,
    /// attempt 4 waits 12s, and attempt 6 waits min(15, 18) = 15s, as does every later attempt.
    /// </summary>
    private static TimeSpan CompleteRetryDelay(int attempt)
        => TimeSpan.FromSeconds(Math.Min(MaxCompleteRetries, 3 * attempt));
    /// <summary>
    /// Limits DownloadComplete retries, so the 16th failure gives up; the same value also caps the
    /// retry delay in seconds.
    /// </summary>
    private const int MaxCompleteRetries = 15;

    private readonly ISyncDownloadReporter _syncDownloadReporter;
    private readonly IDestinationTaskStatusStore _destinationTaskStatusStore;
    private readonly IActorFactory _actorFactory;
    private readonly CancellationToken _parentToken;

    private ISyncConfiguration _configuration = null!;
    private List<DownloadDiffInformation> _filesToDownload = new();
    /// <summary>
    /// Index of the child now running; it advances only when a child reports completion.
    /// </summary>
    private int _nextFileIndex;
    private Guid _downloadId;
    private ILoggingAdapter _log = Logging.GetLogger(Context);
    private IActorRef _replyTo = ActorRefs.Nobody;
    private int _completeRetryCount;
    /// <summary>
    /// Set when a WebSocket failure during DownloadComplete could not be repaired by reconnecting;
    /// the next attempt must then reconnect first.
    /// </summary>
    private bool _needsReconnect;

    public ITimerScheduler Timers { get; set; } = null!;

    public DownloadBlobsActor(
        ISyncDownloadReporter syncDownloadReporter,
        IDestinationTaskStatusStore destinationTaskStatusStore,
        IActorFactory actorFactory,
        CancellationToken cancellationToken)
    {
        _syncDownloadReporter = syncDownloadReporter;
        _destinationTaskStatusStore = destinationTaskStatusStore;
        _actorFactory = actorFactory;
        _parentToken = cancellationToken;

        BecomeReady();
    }

    protected override void PostStop()
    {
        Timers.CancelAll();
        // Not awaited because PostStop is synchronous; DisposeReporterAsync catches and logs its
        // own errors. In Akka.NET children have stopped before the parent's PostStop, so no child
        // still uses this shared reporter.
        DisposeReporterAsync();
    }

    private async Task DisposeReporterAsync()
    {
        try { await _syncDownloadReporter.DisposeAsync(); }
        catch (Exception ex) { _log.Warning(ex, "Failed to dispose SyncDownloadReporter"); }
    }

    private void BecomeReady()
    {
        // Become replaces the whole behaviour, so in each state only the listed messages are
        // handled.
        Become(() =>
        {
            ReceiveAsync<DownloadBlobsMessages.DownloadBlobs>(HandleDownloadBlobs);
        });
    }

    private void BecomeDownloading()
    {
        Become(() =>
        {
            ReceiveAsync<DownloadBlobMessages.DownloadBlobComplete>(_ => HandleChildComplete());
            Receive<DownloadBlobMessages.DownloadBlobFailed>(HandleChildFailed);
        });
    }

    private void BecomeCompleting()
    {
        Become(() =>
        {
            // Reached only after a failed DownloadComplete; an exception here, for example from
            // SetState, fails the request instead of being retried.
            ReceiveAsync<RetryComplete>(async _ =>
            {
                try
                {
                    await CompleteDownload();
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "An error occurred while completing download");
                    FailAndStop();
                }
            });
        });
    }

    private async Task HandleDownloadBlobs(DownloadBlobsMessages.DownloadBlobs message)
    {
        _replyTo = Sender;
        _configuration = message.Configuration;
        _log = Logging.GetLogger(Context)
            .WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");

        try
        {
            // Keeps only non-folder entries that are not yet downloaded and not deleted; children
            // download them in this list order.
            _filesToDownload = message.RemoteDifferences
                .Where(d => !d.IsDownloaded)
                .Where(d => d.IsFolder is false)
                .Where(d => d.ChangeType != DirectoryState.Common.Operations.Diff.StateChange.Deleted)
                .ToList();

            var connected = await _syncDownloadReporter.Connect(_parentToken);
            if (!connected)
            {
                _log.Warning("An error occurred while starting download operation");
                FailAndStop();
                return;
            }

            _log.Info("Starting to download files for newest revision");
            var startResponse = await _syncDownloadReporter.DownloadStart(
                message.Configuration.TaskId,
                message.RemoteDestinationId,
                _log.ToILogger(),
                _parentToken);

            if (startResponse.IsError)
            {
                _log.Error("An error occurred while starting download: Error Message: {ErrorMessage}", startResponse.ErrorMessage);
                FailAndStop();
                return;
            }

            _downloadId = startResponse.DownloadId;

            // With an empty list the session is still opened and then completed at once, so the
            // reporter always sees both DownloadStart and DownloadComplete.
            if (_filesToDownload.Count == 0)
            {
                await CompleteDownload();
                return;
            }

            // The behaviour switches before the first child exists, so that child's reply is
            // handled by the downloading receives.
            BecomeDownloading();
            DispatchNext();
        }
        catch (OperationCanceledException)
        {
            // A cancellation that did not come from the parent token is logged as the timeout.
            if (!_parentToken.IsCancellationRequested)
                _log.Error("DownloadBlobs timed out after 15 minutes");
            FailAndStop();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "An error occurred while downloading blobs");
            FailAndStop();
        }
    }

    private async Task HandleChildComplete()
    {
        try
        {
            // Advances before comparing: with 3 files, the third completion sets the index to 3,
            // which is not below 3, so the session is completed.
            _nextFileIndex++;
            if (_nextFileIndex < _filesToDownload.Count)
            {
                DispatchNext();
            }
            else
            {
                await CompleteDownload();
            }
        }
        catch (OperationCanceledException)
        {
            if (!_parentToken.IsCancellationRequested)
                _log.Error("DownloadBlobs timed out after 15 minutes");
            FailAndStop();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "An error occurred while downloading blobs");
            FailAndStop();
        }
    }

    private void HandleChildFailed(DownloadBlobMessages.DownloadBlobFailed message)
    {
        _log.Warning("Blob download failed: {Error}", message.Error);
        FailAndStop();
    }

    private void DispatchNext()
    {
        var file = _filesToDownload[_nextFileIndex];
        // The child is named from the blob file id and gets this actor's reporter instance, so
        // every file reports through the same connected reporter.
        var child = _actorFactory.CreateActor<DownloadBlobActor>(
            Context,
            new object[] { _syncDownloadReporter },
            ActorNames.Destination.DownloadBlob(file.FileInfo.BlobStoreFileId));

        // Sent from inside the actor, so Self is the sender and the child's reply comes back here.
        child.Tell(new DownloadBlobMessages.DownloadBlob(
            _configuration.TaskId,
            _downloadId,
            file));
    }

    private async Task CompleteDownload()
    {
        // When reconnecting fails, TryReconnect has already scheduled the next retry, so this
        // attempt just returns.
        if (_needsReconnect && !await TryReconnect("Retrying WebSocket reconnect before DownloadComplete"))
            return;

        try
        {
            var completeResponse = await _syncDownloadReporter.DownloadComplete(
                _configuration.TaskId,
                _downloadId,
                _log.ToILogger(),
                _parentToken);

            if (completeResponse.IsError)
            {
                ScheduleCompleteRetryOrFail(completeResponse.ErrorMessage);
                return;
            }
        }
        catch (OperationCanceledException)
        {
            if (!_parentToken.IsCancellationRequested)
                _log.Error("DownloadComplete cancelled by 15-minute timeout");
            FailAndStop();
            return;
        }
        catch (System.Net.WebSockets.WebSocketException wsException)
        {
            // Reconnects at once; if that fails, the flag makes the next attempt reconnect before
            // calling DownloadComplete.
            var reconnected = await _syncDownloadReporter.Connect(_parentToken);
            _needsReconnect = !reconnected;
            ScheduleCompleteRetryOrFail(wsException.Message);
            return;
        }
        catch (Exception ex)
        {
            ScheduleCompleteRetryOrFail(ex.Message);
            return;
        }

        // Outside the try, so a failure here is not retried; it reaches the caller's catch, which
        // fails the request.
        await _destinationTaskStatusStore.SetState(_configuration.TaskId, StateType.DestinationState, DestinationState.Completed);
        _replyTo.Tell(new DownloadBlobsMessages.DownloadBlobsComplete());
        Context.Stop(Self);
    }

    private async Task<bool> TryReconnect(string reason)
    {
        var reconnected = await _syncDownloadReporter.Connect(_parentToken);
        if (reconnected) { _needsReconnect = false; return true; }
        // A failed reconnect uses up one retry, just like a failed DownloadComplete.
        ScheduleCompleteRetryOrFail(reason);
        return false;
    }

    private void ScheduleCompleteRetryOrFail(string errorMessage)
    {
        _completeRetryCount++;
        if (_completeRetryCount > MaxCompleteRetries)
        {
            _log.Error("Max retries ({MaxRetries}) reached for DownloadComplete. Giving up. Last error: {ErrorMessage}", MaxCompleteRetries, errorMessage);
            FailAndStop();
        }
        else
        {
            var delay = CompleteRetryDelay(_completeRetryCount);
            _log.Warning("Retry {RetryCount}/{MaxRetries} of DownloadComplete in {Delay}s — {ErrorMessage}",
                _completeRetryCount, MaxCompleteRetries, delay.TotalSeconds, errorMessage);
            // Entering completing again just installs the same behaviour, after which only
            // RetryComplete is handled.
            BecomeCompleting();
            Timers.StartSingleTimer(ActorNames.Timers.RetryDownloadComplete(_configuration.TaskId), new RetryComplete(), delay);
        }
    }

    private void FailAndStop()
    {
        // The failure reply carries no reason; the details are only in the log.
        _replyTo.Tell(new DownloadBlobsMessages.DownloadBlobsFailed());
        Context.Stop(Self);
    }

    private sealed record RetryComplete;
}
