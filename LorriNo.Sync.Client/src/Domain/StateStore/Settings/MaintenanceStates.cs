namespace LorriNo.Sync.Client.Domain.StateStore.Settings;

/// <summary>
/// Progress of the top key cleanup, kept by the state store; Version counts the writes.
/// </summary>
public class MaintenanceTopKeyState
{
    public int Version { get; set; }
    public DateTimeOffset? BlobStoreMaintenanceStartedAt { get; set; }
}

/// <summary>
/// Progress of the reference count cleanup, kept by the state store; Version counts the writes.
/// </summary>
public class MaintenanceChunkRefCountState
{
    public int Version { get; set; }
    public Guid LastProcessedBlobStoreFileId { get; set; }
}
