using LorriNo.DirectoryState.Common.Operations.Diff;

namespace LorriNo.Sync.Rest.v2;

/// <summary>
/// One change of a revision as the Sync server sends and receives it; ParentPath holds the folder
/// names from the task root down, FileInfo is null for folders.
/// </summary>
public class Diff
{
    public StateChange ChangeType { get; set; }
    public FileDescription? FileInfo { get; set; }
    public bool IsFolder { get; set; }
    public string Name { get; set; }
    public ICollection<string> ParentPath { get; set; } = [];
}

public class FileDescription
{
    public Guid BlobStoreFileId { get; set; }
    public DateTime ModificationTimeUtc { get; set; }
    public long Size { get; set; }
}
