using Garrato.BlobStore.Services;

namespace Garrato.BlobStore.Client.Service.Services;

/// <summary>
/// No-op checkpoint store — always starts sync from position 0 (full sync).
/// </summary>
public class NoOpSyncCheckpointStore : ISyncCheckpointStore
{
    /// <summary>
    /// Always returns 0, so every sync is a full sync. Set and Remove discard their input.
    /// </summary>
    public Task< int > GetPosition(Guid blobStoreId, Guid installationId) => Task.FromResult(0);
    public Task SetPosition(Guid blobStoreId, Guid installationId, int position) => Task.CompletedTask;
    public Task RemovePosition(Guid blobStoreId, Guid installationId) => Task.CompletedTask;
}
