namespace LorriNo.Sync.Synchronizer.Services.StateService.Dto;

/// <summary>
/// The files and folders of a revision, as a tree from the task root.
/// </summary>
public class RevisionContent
{
    public SyncFileDto[] Files { get; set; } = [];
    public SyncFolderDto[] Folders { get; set; } = [];
}

public class SyncFolderDto : RevisionContent
{
    public string Name { get; set; }
}

public class SyncFileDto
{
    public string Name { get; set; }
    public long Size { get; set; }
    public Guid? BlobStoreFileId { get; set; }
    public DateTimeOffset LastModification { get; set; }
}
