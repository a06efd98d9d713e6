/*
 * Contract that keeps one integer position for each pair of blob store and installation
 * identifiers, which can be read, set and removed.
 */
using System;
using System.Threading.Tasks;

namespace Garrato.BlobStore.Services;

public interface ISyncCheckpointStore
{
    Task<int> GetPosition(Guid blobStoreId, Guid installationId);
    Task SetPosition(Guid blobStoreId, Guid installationId, int position);
    Task RemovePosition(Guid blobStoreId, Guid installationId);
}
