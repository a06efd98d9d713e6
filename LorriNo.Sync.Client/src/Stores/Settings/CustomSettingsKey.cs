using LorriNo.Sync.Client.Stores.SettingsStore;

namespace LorriNo.Sync.Client.Stores.Settings;

/// <summary>
/// Settings of the blob store cleanup, kept in appsettings.json.
/// </summary>
public enum CustomSettingsKey
{
    [CustomSettings(DefaultValue = "False")]
    BlobStoreMaintenanceEnabled,
    [CustomSettings(DefaultValue = "00:00:05")]
    CleanupLockDelay,
    [CustomSettings(DefaultValue = "7.00:00:00")]
    StaleTopKeyAge,
    [CustomSettings(DefaultValue = "1.00:00:00")]
    ChunkSafetyDelay,
    [CustomSettings(DefaultValue = "01:00:00")]
    ChunkDeleteProcessorLoopDelay,
    BlobStoreCleanupLastRun,
    ChunkDeleteProcessorLastRun,
    MaintenanceTopKeyState,
    MaintenanceChunkRefCountState
}

public enum MaintenanceTopKeyState
{
    NotStarted
}

public enum MaintenanceChunkRefCountState
{
    NotStarted
}
