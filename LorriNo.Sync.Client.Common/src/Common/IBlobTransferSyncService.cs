using Garrato.BlobStore;

namespace LorriNo.Sync.Client.Common;

/// <summary>
/// Moves blobs between the local blob store and the remote one; progress reports bytes transferred.
/// </summary>
public interface IBlobTransferSyncService
{
    Task<SyncReport> Push(Guid blobStoreFileId, Guid correlationId, IProgress<long> progress, CancellationToken cancellationToken = default);

    Task<SyncReport> Pull(Guid blobFileId, Guid syncClientId, IProgress<long> progressCallback, CancellationToken stoppingToken = default);
}
