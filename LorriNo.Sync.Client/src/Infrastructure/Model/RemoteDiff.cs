/*
 * Carries one change recorded for a sync task: the entry's name and parent path, change type,
 * folder flag, size, modification time, optional keys and a downloaded flag.
 */
using LorriNo.DirectoryState.Common.Operations.Diff;

namespace LorriNo.Sync.Client.Infrastructure.Model;

public class RemoteDiff
{
    public Guid Id { get; set; }

    public long Index { get; set; }

    public Guid TaskId { get; set; }

    public string Name { get; set; }

    public ICollection<string> ParentPath { get; set; }

    public StateChange ChangeType { get; set; }

    public bool IsFolder { get; set; }

    public long FileSize { get; set; }

    public DateTime FileModificationTimeUtc { get; set; }

    /// <summary>
    /// Both this key and BlobStoreFileId are nullable, so an entry may carry neither.
    /// </summary>
    public string? FileKey { get; set; }

    public Guid? BlobStoreFileId { get; set; }

    public bool IsDownloaded { get; set; }
}
