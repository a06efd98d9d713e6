namespace LorriNo.Sync.Client.Common.Domain;

/// <summary>
/// The files of one task revision that wait for upload.
/// </summary>
public class SyncJobDescription
{
    public Guid TaskId { get; set; }
    public long Revision { get; set; }
    public SyncStateEntity[] SyncStates { get; set; } = [];
}
