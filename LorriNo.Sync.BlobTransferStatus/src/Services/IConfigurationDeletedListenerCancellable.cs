/*
 * Declares a disposable holder of a cancellation token that callers can cancel.
 */
namespace LorriNo.Sync.BlobTransferStatus.Services;

public interface IConfigurationDeletedListenerCancellable : IDisposable
{
    CancellationToken CancellationToken { get; }

    void Cancel();
}
