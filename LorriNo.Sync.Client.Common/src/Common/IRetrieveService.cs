namespace LorriNo.Sync.Client.Common;

public interface IRetrieveService
{
    /// <summary>
    /// Writes the blob into the stream; false when it could not be read back intact.
    /// </summary>
    Task<bool> RetrieveAsync(Guid blobStoreFileId, Stream stream, CancellationToken cancellationToken);
}
