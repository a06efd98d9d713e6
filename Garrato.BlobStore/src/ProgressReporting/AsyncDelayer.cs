namespace Garrato.BlobStore.ProgressReporting;

/// <summary>
/// Delay strategy based on <see cref="Task.Delay(TimeSpan, CancellationToken)"/> that ends quietly on cancellation.
/// </summary>
public sealed class AsyncDelayer : IAsyncDelayer
{
    /// <summary>
    /// Delays asynchronously for the requested duration while honoring cancellation requests.
    /// </summary>
    /// <param name="delay">Requested sleep interval.</param>
    /// <param name="cancellationToken">Cancellation token that aborts the delay.</param>
    /// <returns>Task that transitions to completion when the delay finishes or is cancelled.</returns>
    public async Task Delay(TimeSpan delay, CancellationToken cancellationToken)
    {
        // Task.Delay reports cancellation as TaskCanceledException. Swallowing it lets loops such
        // as TimedProgressReporter.Read check the token themselves instead of unwinding.
        try
        {
            await Task.Delay(delay, cancellationToken);
        }
        catch (TaskCanceledException)
        {
            // Cancellation ends the delay without raising an exception.
            return;
        }
    }

}
