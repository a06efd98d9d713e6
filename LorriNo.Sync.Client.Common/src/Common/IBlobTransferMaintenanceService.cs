using LorriNo.Sync.Client.Services;

namespace LorriNo.Sync.Client.Common;

public interface IBlobTransferMaintenanceService
{
    IAsyncEnumerable<Guid> GetAllTopKeyExternalKeys(CancellationToken cancellationToken = default);
    Task<int> SetNonMaintenanceChunksRefCountTo(int newRefCount, CancellationToken cancellationToken = default);
    Task IncrementTopLevelChunksRefCount(Guid topKeyExternalKey, int changeAmount, CancellationToken cancellationToken = default);
    Task<int> UpdateMaintenanceChunkRefCountBackToNormal(int maintenanceChunkRefCount, CancellationToken cancellationToken = default);
    Task<int> RemoveZeroRefCountChunks(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken = default);
    Task<int> RemoveOneContainerWithZeroRefCountChunks(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken = default);
    Task<int> SetTopKeyDeleteTime(Guid[] blobStoreFileIdsFilter, DateTime? greaterThanDeleteDateFilter, DateTime? newDeleteDate, CancellationToken cancellationToken = default);
    Task<int> DeleteTopKeys(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken = default);
    Task<int> SetDeleteTimeOfZeroRefCountChunks(DateTime newDeleteTime, CancellationToken cancellationToken = default);
    Task<int> RemoveUnusedBlobFiles(CancellationToken cancellationToken = default);
    Task<bool> CleanupLockAcquire(CancellationToken cancellationToken = default);
    Task<bool> CleanupLockRelease(CancellationToken cancellationToken = default);
    Task<bool> CleanupLockCheck(CancellationToken cancellationToken = default);
    Task<int> DeleteMaintenanceChunkRefCountAsync(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken = default);
    Task<List<MaintenanceTopKeyExternalKey>> GetActiveMaintenanceTopKeysAsync(CancellationToken cancellationToken = default);
}
