/*
 * Declares a lock contract: lock state, a cancellation token, and async acquire and release.
 */
namespace Garrato.BlobStore.Client.Service.Services;

public interface ICleanupLockService
{
  bool IsLocked { get; }
  CancellationToken CancellationToken { get; }
  Task AcquireLockAsync();
  Task ReleaseLockAsync();
}
