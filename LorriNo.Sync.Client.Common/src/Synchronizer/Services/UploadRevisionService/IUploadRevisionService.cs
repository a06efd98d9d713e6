using LorriNo.Sync.Synchronizer.Services.UploadRevisionService.Domain;

namespace LorriNo.Sync.Synchronizer.Services.UploadRevisionService;

public interface IUploadRevisionService
{
    Task<UploadRevisionResult> UploadRevision(Guid taskId, long revision, CancellationToken cancellationToken);
}
