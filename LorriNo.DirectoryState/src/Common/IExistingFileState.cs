namespace LorriNo.DirectoryState.Common;

public interface IExistingFileState : IPath, IAsyncDisposable
{
    long Size { get; }
    DateTime LastModificationTimeUtc { get; }
    Guid? BlobStoreFileId { get; set; }
    string Hash { get; set; }
    Task ReadFile(Stream output);
}
