using LorriNo.Sync.Synchronizer.Services.DownloadRevisionService.Domain;

namespace LorriNo.Sync.Synchronizer.Services.DownloadRevisionService;

public interface IDownloadRevisionService
{
    Task<DownloadRevisionResult> DownloadRevision(Guid taskId, long revision, CancellationToken cancellationToken = default);
}
