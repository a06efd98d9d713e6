namespace Garrato.BlobStore.Client;

public interface ISyncPullClient
{
    /// <summary>
    /// Pull from a remote blobstore.
    /// </summary>
    /// <remarks>
    /// Iterates over return type <see cref="SyncReturnValues"/>. Interface return value <see cref="SyncReturnValues"/> is
    /// a tuple, it is progress and contains number of transfered bytes and provided with <paramref name="force"/>
    /// </remarks>
    IAsyncEnumerable<SyncReturnValues> Pull(
        Guid blobStoreId, bool force, bool verify, Guid correlatinId, CancellationToken cancellationToken);
}
