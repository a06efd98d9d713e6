/*
 * Owns the WebSocket connection used to report download status and passes each report to the
 * extension methods that build and send the protobuf messages. Connect must run before any report
 * call, because each report uses the connection field, which is null until then. Calling Connect
 * again disposes the previous connection and replaces it with a new one. DisposeAsync releases
 * whichever connection is current.
 */
using LorriNo.Sync.Client.Actors.Destination.DownloadBlobs.Reporters.Model;
using LorriNo.Sync.Client.Net;
using LorriNo.Sync.Client.Services.TokenService;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Actors.Destination.DownloadBlobs.Reporters;

public sealed class SyncDownloadReporter : 
    ISyncDownloadReporter, 
    IAsyncDisposable
{
    private readonly ILanvoTecClientService _lanvoTecClientService;
    private readonly ITokenService _tokenService;
    private readonly ILogger<SyncDownloadReporter> _logger;
    /// <summary>
    /// Null until the first Connect; replaced on each later call.
    /// </summary>
    private WebSocketConnection? _wsClient;
    
    public SyncDownloadReporter(
        ILanvoTecClientService lanvoTecClientService,
        ITokenService tokenService,
        ILogger<SyncDownloadReporter> logger)
    {
        _lanvoTecClientService = lanvoTecClientService;
        _tokenService = tokenService;
        _logger = logger;
    }
    
    public async Task<bool> Connect(CancellationToken cancellationToken)
    {
        // The URI is resolved before the old connection is disposed, so a throw here leaves the
        // existing connection in place.
        var uri = await _lanvoTecClientService.GetWebSocketUri("/ws/v2/dr-sync-public/download-status");
        if (_wsClient != null)
        {
            await _wsClient!.DisposeAsync();
        }
        
        _wsClient = new WebSocketConnection(_tokenService);

        try
        {
            await _wsClient.ConnectAsync(uri, cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            // Connection failures are logged and reported through the false return instead of
            // being thrown.
            _logger.LogError(ex, "Failed to connect to WebSocket");
        }

        return false;
    }
    
    public Task<WsStartDownloadResult> DownloadStart(Guid taskId, Guid destinationId, ILogger logger, CancellationToken cancellationToken)
    {
        return _wsClient.DownloadStart(taskId, destinationId, logger, cancellationToken);
    }

    public void FileProgress(Guid taskId, Guid downloadId, Guid blobStoreFileId, long bytesTransferred, ILogger logger, CancellationToken cancellationToken)
    {
        _wsClient.FileProgress(taskId, downloadId, blobStoreFileId, bytesTransferred, logger, cancellationToken);
    }

    public Task<WsDownloadFileCompleteResponse> FileComplete(Guid taskId, Guid downloadId, Guid blobStoreFileId, long bytesTransmittedIn, ILogger logger, CancellationToken cancellationToken)
    {
        return _wsClient.FileComplete(taskId, downloadId, blobStoreFileId, bytesTransmittedIn, logger, cancellationToken);
    }

    public Task<WsDownloadCompleteResponse> DownloadComplete(Guid taskId, Guid downloadId, ILogger logger, CancellationToken cancellationToken)
    {
        return _wsClient.DownloadComplete(taskId, downloadId, logger, cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        // Completes at once when no connection was ever created.
        return _wsClient?.DisposeAsync() ?? ValueTask.CompletedTask;
    }
}
