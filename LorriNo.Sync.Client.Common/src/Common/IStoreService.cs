namespace LorriNo.Sync.Client.Common;

public interface IStoreService
{
    /// <summary>
    /// Stores the whole stream in the local blob store and returns its blob store file id.
    /// </summary>
    Task<Guid> StoreAsync(Stream stream, CancellationToken cancellationToken);

    Task DeleteAsync(Guid blobStoreFileId, CancellationToken cancellationToken);
}
