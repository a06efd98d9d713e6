namespace LorriNo.Sync.Client.Common.Domain;

/// <summary>
/// One file waiting for upload; Id is its bookkeeping row and Task its task id.
/// </summary>
public class SyncStateEntity
{
    public Guid Id { get; set; }
    public bool IsStarted { get; set; }
    public Guid? BlobStoreFileId { get; set; }
    public Guid Task { get; set; }
    public string? Hash { get; set; }
    public DateTime ModificationTime { get; set; }
    public bool OldImplementation { get; set; }
}
