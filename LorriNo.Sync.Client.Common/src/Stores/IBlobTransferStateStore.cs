using LorriNo.DirectoryState.Common.Operations.Diff;

namespace LorriNo.Sync.Client.Stores;

/// <summary>
/// The upload job (BlobTransferJob) of a task revision and its files.
/// </summary>
public interface IBlobTransferStateStore
{
    Task CreateBlobTransferJob(Guid taskId, long revision, IEnumerable<IStateDiff> diffs);
    Task DeleteBlobTransferJob(Guid taskId);
    Task<bool> IsTransferringBlobsAsync(Guid taskId, CancellationToken cancellationToken);
    bool IsTransferringBlobs(Guid taskId);
}
