/*
 * Counting lock that signals cleanup work to stop. While at least one holder exists, the current
 * CancellationToken is cancelled. When the last holder releases, a fresh token source replaces it.
 * One SemaphoreSlim guards the count and the token source, and callers must pair each acquire with
 * one release.
 */
using Microsoft.Extensions.Logging;

namespace Garrato.BlobStore.Client.Service.Services;

public class CleanupLockService : ICleanupLockService, IDisposable
{
	private readonly ILogger<CleanupLockService> _logger;
	private readonly SemaphoreSlim _stateLock;
	private CancellationTokenSource _cts;
	private int _lockCount;
	private bool _disposed;

	public CleanupLockService(ILogger<CleanupLockService> logger)
	{
		_logger = logger;
		_stateLock = new SemaphoreSlim(1, 1);
		_cts = new CancellationTokenSource();
	}

	public bool IsLocked
	{
		get
		{
			_stateLock.Wait();
			try
			{
				return _lockCount > 0;
			}
			finally
			{
				_stateLock.Release();
			}
		}
	}

	public CancellationToken CancellationToken
	{
		get
		{
			_stateLock.Wait();
			try
			{
				return _cts.Token;
			}
			finally
			{
				_stateLock.Release();
			}
		}
	}

	public async Task AcquireLockAsync()
	{
		await _stateLock.WaitAsync().ConfigureAwait(false);
		try
		{
			// A negative count left by an unmatched release is reset to 1 rather than incremented;
			// for example, -1 becomes 1, not 0.
			_lockCount = _lockCount < 0 ? 1 : _lockCount + 1;
			if (_lockCount >= 1 && !_cts.IsCancellationRequested)
			{
				_cts.Cancel();
				_logger.LogDebug("CleanupLock acquired");
			}
		}
		finally
		{
			_stateLock.Release();
		}
	}

	public async Task ReleaseLockAsync()
	{
		await _stateLock.WaitAsync().ConfigureAwait(false);
		try
		{
			_lockCount--;
			// For example, after two acquires and three releases the count goes 2, 1, 0 (new token
			// source), then -1, which logs this warning.
			if (_lockCount < 0)
			{
				_logger.LogWarning("ReleaseLockAsync called but lock was not held");
				return;
			}

			if (_lockCount == 0 && _cts.IsCancellationRequested)
			{
				// The source is swapped before disposal; tokens already handed out stay cancelled,
				// so callers must read CancellationToken again after a release.
				var oldCts = _cts;
				_cts = new CancellationTokenSource();
				oldCts.Dispose();

				_logger.LogDebug("CleanupLock released");
			}
		}
		finally
		{
			_stateLock.Release();
		}
	}

	public void Dispose()
	{
		if (_disposed)
			return;

		_disposed = true;
		_cts?.Dispose();
		_stateLock?.Dispose();
		GC.SuppressFinalize(this);
	}
}
