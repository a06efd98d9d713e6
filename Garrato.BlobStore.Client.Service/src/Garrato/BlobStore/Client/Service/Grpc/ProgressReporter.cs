/*
 * Turns samples from a TimedProgressReporter into SyncProgress push responses carrying the
 * report's total byte count. Start launches the write loop in the background. StopAsync cancels
 * it, stops and disposes the reporter, then awaits the loop, ignoring cancellation. A second
 * StopAsync returns at once, and DisposeAsync calls it and swallows any error.
 */
using Garrato.BlobStore.Grpc;
using Garrato.BlobStore.ProgressReporting;

using Grpc.Core;

namespace Garrato.BlobStore.Client.Service.Grpc;

public sealed class ProgressReporter : IAsyncDisposable
{
  private readonly long _totalBytes;
  private readonly TimedProgressReporter _progressReporter;
  private readonly CancellationTokenSource _stopCts = new();
  /// <summary>
  /// Starting as a completed task lets StopAsync await safely even if Start was never called.
  /// </summary>
  private Task _loop = Task.CompletedTask;

  public ProgressReporter(SyncReport report)
  {
    _totalBytes = report.TotalBytes;
    _progressReporter = new TimedProgressReporter(report);
  }

  public void Start(IServerStreamWriter<PushResponse> responseStream, CancellationToken cancellationToken)
  {
    _loop = Run(responseStream, cancellationToken);
  }

  private async Task Run(IServerStreamWriter<PushResponse> responseStream, CancellationToken cancellationToken)
  {
    using var cts = CancellationTokenSource.CreateLinkedTokenSource(_stopCts.Token, cancellationToken);

    await foreach (var sample in _progressReporter.Read(cts.Token))
    {
      // Checked after each sample, so a sample that arrives after stopping is dropped.
      if (_stopCts.IsCancellationRequested)
        break;

      var progress = new SyncOperationProgress { TotalBytes = _totalBytes, BytesTransferred = sample };
      var response = new PushResponse { SyncProgress = progress };

      // The write uses only the caller's token, so stopping does not cancel a write already in
      // progress.
      await responseStream.WriteAsync(response, cancellationToken);
    }
  }

  public async Task StopAsync()
  {
    // Once stopped, later calls return here without touching the already disposed reporter.
    if (_stopCts.IsCancellationRequested)
      return;

    await _stopCts.CancelAsync();
    _progressReporter.Stop();
    _progressReporter.Dispose();

    try
    {
      await _loop;
    }
    catch (OperationCanceledException)
    {
      // ignored
    }
  }

  public async ValueTask DisposeAsync()
  {
    try { await StopAsync(); } catch { /* ignore to not shadow original */ }
    _stopCts.Dispose();
  }
}
