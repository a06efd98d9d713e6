using LorriNo.Sync.Client.Actors.Destination.DownloadBlobs.Reporters.Model;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Actors.Destination.DownloadBlobs.Reporters;

/// <summary>
/// Reports a destination task's download to the Sync server over the download-status WebSocket.
/// </summary>
public interface ISyncDownloadReporter : IAsyncDisposable
{
    Task<bool> Connect(CancellationToken cancellationToken);

    Task<WsStartDownloadResult> DownloadStart(Guid taskId, Guid destinationId, ILogger logger, CancellationToken cancellationToken);

    void FileProgress(Guid destinationId, Guid downloadSessionId, Guid fileId, long offset, ILogger logger, CancellationToken cancellationToken);

    Task<WsDownloadFileCompleteResponse> FileComplete(Guid destinationId, Guid downloadSessionId, Guid fileId, long offset, ILogger logger, CancellationToken cancellationToken);

    Task<WsDownloadCompleteResponse> DownloadComplete(Guid taskId, Guid downloadId, ILogger logger, CancellationToken cancellationToken);
}
