using LorriNo.DirectoryState.Common;

namespace LorriNo.Sync.Client.Common.Domain;

/// <summary>
/// A file known from stored or server state only; it has no content to read.
/// </summary>
public class DefaultFileState : FileState, IExistingFileState
{
    public DefaultFileState(string name) : base(name, null)
    {
    }

    public long Size { get; set; }
    public DateTime LastModificationTimeUtc { get; set; }
    public Guid? BlobStoreFileId { get; set; }
    public string Hash { get; set; }

    public Task ReadFile(Stream output) => throw new NotSupportedException($"{FullPath} has no content in this state");

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
