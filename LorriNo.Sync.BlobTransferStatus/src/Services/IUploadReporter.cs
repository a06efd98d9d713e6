/*
 * Defines the calls that report an upload's course: start for a task and revision, per-file
 * progress and completion keyed by transmission and blob-store file, then completion of the whole
 * upload.
 */
namespace LorriNo.Sync.BlobTransferStatus.Services;

using Domain;

using Microsoft.Extensions.Logging;

public interface IUploadReporter
{
    Task<StartUploadResult> StartUpload(Guid taskId, long revision, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike the other calls, this returns nothing to await.
    /// </summary>
    void FileProgress(Guid taskId, Guid transmissionId, Guid blobStoreFileId, long bytesMadeGood, ILogger logger, CancellationToken cancellationToken);
    Task<FileCompleteResult> FileComplete(Guid taskId, Guid transmissionId, Guid blobStoreFileId, long bytesTransferred, Guid uniqueId, ILogger logger, CancellationToken cancellationToken);
    Task<UploadCompleteResult> UploadComplete(Guid taskId, Guid transmissionId, ILogger logger, CancellationToken cancellationToken);
}
