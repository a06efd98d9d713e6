using LorriNo.DirectoryState.Common;
using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Stores;

public interface IFileStore
{
    Task<IExistingFileState?> GetFileFromPath(Guid taskId, StateType stateType, string filePath, Dictionary<string, string>? tableLookup = null);
    Task<IExistingFileState?> GetFileFromBlobTransferId(Guid taskId, StateType stateType, Guid blobTransferStateId, Dictionary<string, string>? tableLookup = null);
    Task<long> GetFileSizeFromBlobTransferId(Guid blobStoreFileId, Dictionary<string, string>? tableLookup = null);
    Task<IExistingFileState?> GetFileFromFileId(Guid fileId, Dictionary<string, string>? tableLookup = null);
    Task UpdateBlobStoreFileIdFromBlobTransferStateId(Guid blobTransferStateId, Guid blobStoreFileId, Dictionary<string, string>? tableLookup = null);
    Task UpdateBlobStoreFileIdFromFileId(Guid fileId, Guid blobStoreFileId, Dictionary<string, string>? tableLookup = null);
    Task<ICollection<KeyValuePair<string, Guid>>> GetFilePathAndBlobStoreId(Guid taskId, CancellationToken cancellationToken = default);
}
