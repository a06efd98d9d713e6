/*
 * Tracks how far level-0 batches have got, so a restarted sync can skip batches a stored
 * checkpoint already covers and save new progress beyond it. Skipped batches advance the position
 * by BatchSize and transferred ones by their chunk count, all under one lock.
 */
using Garrato.BlobStore.Services;

namespace Garrato.BlobStore.Streams;

public class SyncProgressTracker
{
    private Guid _blobStoreId;
    private Guid _installationId;
    private SyncFactoryOptions _blobStoreOptions;
    private readonly object _lock = new object();
    private ISyncCheckpointStore _positionService;

    public SyncProgressTracker(Guid blobStoreId, Guid installationId, SyncFactoryOptions blobStoreOptions, ISyncCheckpointStore positionService, int position)
    {
        this._blobStoreId = blobStoreId;
        this._installationId = installationId;
        this._blobStoreOptions = blobStoreOptions;
        this._lock = new object();
        this._positionService = positionService;
        // position is the starting checkpoint. For example, 512 with BatchSize 256 lets the first
        // two batches be skipped while the running position climbs 0, 256, 512.
        _chunksTransferred = position;
    }

    private int _currentPosition;
    private int _chunksTransferred;

    public async Task MarkAsTransferred(int transferredCount)
    {
        bool updateNeeded;
        int positionToUpdate;

        lock (_lock)
        {
            _currentPosition += transferredCount;
            updateNeeded = !CanSkipInternal();
            positionToUpdate = _currentPosition;

            if (updateNeeded)
                _chunksTransferred = _currentPosition;
        }

        // The store is written outside the lock, and only once the running position has passed the
        // checkpoint.
        if (updateNeeded)
            await _positionService.SetPosition(_blobStoreId, _installationId, positionToUpdate);
    }

    public bool CanSkip()
    {
        lock (_lock)
        {
            return CanSkipInternal();
        }
    }

    public void AdvancePosition()
    {
        lock (_lock)
        {
            _currentPosition += _blobStoreOptions.BatchSize;
        }
    }

    private bool CanSkipInternal()
    {
        return _currentPosition < _chunksTransferred;
    }
}
