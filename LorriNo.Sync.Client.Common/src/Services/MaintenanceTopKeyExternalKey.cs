namespace LorriNo.Sync.Client.Services;

/// <summary>
/// A top key the blob store made during maintenance (Id) for a blob store file.
/// </summary>
public record MaintenanceTopKeyExternalKey(Guid Id, Guid BlobStoreFileId);
