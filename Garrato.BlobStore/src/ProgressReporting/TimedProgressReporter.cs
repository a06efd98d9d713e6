namespace Garrato.BlobStore.ProgressReporting;

/// <summary>
/// Polls a shared progress tracker on a fixed interval and exposes it as an <see cref="IAsyncEnumerable{T}"/> stream.
/// </summary>
public class TimedProgressReporter : IDisposable
{
    /// <summary>
    /// Initializes the timed reporter by subscribing to progress callbacks with an injectable delay strategy.
    /// </summary>
    /// <param name="progress">Progress counter that notifies when the running total changes.</param>
    /// <param name="delayer">Delay strategy finishing the current interval.</param>
    public TimedProgressReporter(IProgressReporting progress, IAsyncDelayer? delayer = default)
    {
        _progress = progress;
        _delayer = delayer ?? new AsyncDelayer();
        // The callback stays registered until Dispose runs, which is what removes it from the
        // shared tracker.
        progress.RegisterProgressCallBack(ProgressChanged, this);
    }

    /// <summary>
    /// Captures the most recent progress value emitted by the shared tracker.
    /// </summary>
    /// <param name="e">Absolute progress amount reported.</param>
    /// <returns>Completed task to satisfy the callback signature.</returns>
    private Task ProgressChanged(long e)
    {
        // Only the latest value is kept. Values reported between two polls are overwritten.
        _currentProgress = e;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Yields the latest progress value once per interval until the reporter is stopped or cancelled.
    /// </summary>
    /// <param name="cancellationToken">Optional cancellation token propagated from <c>await foreach</c>.</param>
    /// <returns>An <see cref="IAsyncEnumerable{T}"/> sequence containing progress values.</returns>
    public async IAsyncEnumerable<long> Read([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The flags are checked only after a delay and a yield. So the first value arrives after
        // 60 seconds, and Stop or cancellation still lets one more value out.
        while (!_stopped && !cancellationToken.IsCancellationRequested)
        {
            // With AsyncDelayer, cancellation ends this wait early without an exception.
            await _delayer.Delay(TimeSpan.FromSeconds(60), cancellationToken);
            yield return _currentProgress;
        }
    }

    /// <summary>
    /// Halts the background sampling loop during the next evaluation.
    /// </summary>
    public void Stop() => _stopped = true;

    /// <summary>
    /// Unsubscribes from the shared progress tracker.
    /// </summary>
    public void Dispose()
    {
        _progress.DeRegisterProgressCallBack(ProgressChanged, this);
    }

    /// <summary>
    /// Latest progress counter value returned to subscribers.
    /// </summary>
    private long _currentProgress;
    /// <summary>
    /// Shared progress source providing the real counter.
    /// </summary>
    private readonly IProgressReporting _progress;
    /// <summary>
    /// Flag toggled when the reporter should stop yielding values.
    /// </summary>
    private bool _stopped;
    /// <summary>
    /// Delay strategy used between polls.
    /// </summary>
    private readonly IAsyncDelayer _delayer;
}
