/*
 * Turns upload lifecycle events into protobuf WsStatusServiceRequest messages and sends them over
 * a WebSocket connection. StartUpload, UploadComplete and FileComplete each open the connection if
 * needed, send the request, parse the WsStatusServiceResponse, and map its oneof result or error
 * case into a domain result. FileProgress is sent as a notification that is not awaited. Guids
 * travel as ByteStrings built from Guid.ToByteArray and are rebuilt the same way from replies.
 * Disposing the reporter disposes the connection it was given.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Services.DigitalPlaformClient;
using LorriNo.Sync.BlobTransferStatus.Services.Domain;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Net;
using LorriNo.Sync.Client.Stores.Domain;
using LorriNo.Sync.Protobuf;
using Microsoft.Extensions.Logging;
using Google.Protobuf;

namespace LorriNo.Sync.BlobTransferStatus.Services;

public sealed class UploadReporter : IUploadReporter, IAsyncDisposable
{
    private readonly ILanvoTecClientService _lanvoTecClientService;
    private readonly ISyncStateService _syncStateService;
    private readonly IWebSocketConnection _connection;

    public UploadReporter(IWebSocketConnection webSocketConnection, ILanvoTecClientService lanvoTecClientService, ISyncStateService syncStateService)
    {
        _lanvoTecClientService = lanvoTecClientService;
        _syncStateService = syncStateService;
        _connection = webSocketConnection;
    }
    
    /// <summary>
    /// Sends without calling Connect and does not await the send. Forget only observes a failed
    /// task, so a send error is swallowed.
    /// </summary>
    public void FileProgress(Guid taskId, Guid transmissionId, Guid blobStoreFileId, long bytesMadeGood, ILogger logger, CancellationToken cancellationToken)
    {
        logger.LogDebug("Sending FileProgress message to server; BytesMadeGood: {BytesMadeGood:N0}", bytesMadeGood);
        var message = new WsStatusServiceRequest
        {
            FileProgress = new FileProgressRequest
            {
                TransmissionId = ByteString.CopyFrom(transmissionId.ToByteArray()),
                TaskId = ByteString.CopyFrom(taskId.ToByteArray()),
                BlobStoreFileId = ByteString.CopyFrom(blobStoreFileId.ToByteArray()),
                ProgressInBytes = bytesMadeGood
            }
        };
        
        _connection.Notify(message.ToByteArray(), cancellationToken).Forget();
    }

    /// <summary>
    /// Maps the reply in a fixed order. A non-error reply yields the TransmissionId. Error 208
    /// means the upload is already completed. Error 404 while local remote state is waiting for a
    /// malware scan means scanning. Error 404 with the message "Version not found" means version
    /// not found. Anything else becomes an error. For example, 404 "Version not found" while
    /// scanning is pending returns TaskIsScanning, because that check comes first.
    /// </summary>
    public async Task<StartUploadResult> StartUpload(Guid taskId, long revision, CancellationToken cancellationToken)
    {
        var startUploadRequest = new StartUploadRequest
        {
            RevisionNumber = revision,
            TaskId = ByteString.CopyFrom(taskId.ToByteArray())
        };
        
        var msg = new WsStatusServiceRequest
        {
            StartUpload = startUploadRequest
        };
        
        await Connect(cancellationToken);
        
        var rMsg = await _connection.Send(msg.ToByteArray(), cancellationToken);
        
        var rMessage = WsStatusServiceResponse.Parser.ParseFrom(rMsg.ToArray());

        if (rMessage.StartUpload.MessageTypeCase != StartUploadResponse.MessageTypeOneofCase.Error)
        {
            return new StartUploadResult {
                TransmissionId = new Guid(rMessage.StartUpload.Result.TransmissionId.ToByteArray().AsSpan())
            };
        }

        if (rMessage.StartUpload.Error.ErrorCode == 208)
        {
            return StartUploadResult.UploadIsCompleted();
        }

        // The && short-circuits, so the sync-state store is queried only when the code is 404.
        var isScanning = rMessage.StartUpload.Error.ErrorCode == 404 
               && await _syncStateService.IsWaitingForMalwareScanningCompletedAsync(taskId, StateType.RemoteState, cancellationToken);
        if (isScanning)
        {
            return StartUploadResult.TaskIsScanning();
        }
        
        if (rMessage.StartUpload.Error.ErrorCode == 404 && rMessage.StartUpload.Error.Message == "Version not found")
        {
            return StartUploadResult.VersionNotFound();
        }

        return StartUploadResult.CreateError(rMessage.StartUpload.Error.Message);
    }

    public async Task<UploadCompleteResult> UploadComplete(Guid taskId, Guid transmissionId, ILogger logger, CancellationToken cancellationToken)
    {
        logger.LogDebug("Sending UploadComplete message to server");

        var request = new WsStatusServiceRequest()
        {
            UploadComplete = new UploadCompleteRequest
            {
                TaskId = ByteString.CopyFrom(taskId.ToByteArray()),
                TransmissionId = ByteString.CopyFrom(transmissionId.ToByteArray())
            }
        };

        await Connect(cancellationToken).ConfigureAwait(false);
        
        var buffer = await _connection.Send(request.ToByteArray(), cancellationToken);
        
        var response = WsStatusServiceResponse.Parser.ParseFrom(buffer.ToArray());
        var uploadCompleteResponse = response.UploadComplete;
        // Any reply that is not the error case is read as a result, and only its Succeeded flag is
        // copied.
        if (uploadCompleteResponse.MessageTypeCase != UploadCompleteResponse.MessageTypeOneofCase.Error)
            return new UploadCompleteResult {
                Succeeded = uploadCompleteResponse.Result.Succeeded
            };
        
        if (uploadCompleteResponse.Error.ErrorCode != 451)
            return UploadCompleteResult.CreateError(uploadCompleteResponse.Error.Message);
        
        // Error 451 still returns an error result, but it is flagged as scanning. EndUploadHandler
        // relies on that flag.
        var r = UploadCompleteResult.CreateError(uploadCompleteResponse.Error.Message);
        r.IsScanningForMalware = true;
        return r;
    }

    public async Task<FileCompleteResult> FileComplete(Guid taskId, Guid transmissionId, Guid blobStoreFileId, long bytesTransferred, Guid uniqueId, ILogger logger, CancellationToken cancellationToken)
    {
        logger.LogDebug("Sending FileProgress message to server; BytesMadeGood: {BytesTransferred:N0}", bytesTransferred);

        var request = new WsStatusServiceRequest()
        {
            FileComplete = new FileCompleteRequest
            {
                TransmissionId = ByteString.CopyFrom(transmissionId.ToByteArray()),
                TaskId = ByteString.CopyFrom(taskId.ToByteArray()),
                BlobStoreFileId = ByteString.CopyFrom(blobStoreFileId.ToByteArray()),
                BytesTransferred = bytesTransferred,
                UniqueFileId = ByteString.CopyFrom(uniqueId.ToByteArray())
            }
        };

        await Connect(cancellationToken).ConfigureAwait(false);
        var buffer = await _connection.Send(request.ToByteArray(), cancellationToken);
        
        var response = WsStatusServiceResponse.Parser.ParseFrom(buffer.ToArray());
        var completeResponse = response.FileComplete;
        
        // On error, only the message is kept. Succeeded stays false and UniqueFileId stays empty.
        if (completeResponse.MessageTypeCase == FileCompleteResponse.MessageTypeOneofCase.Error)
            return FileCompleteResult.CreateError(completeResponse.Error.Message);

        return new FileCompleteResult
        {
            Succeeded = completeResponse.Result.Succeeded,
            UniqueFileId = new Guid(completeResponse.Result.UniqueFileId.ToByteArray())
        };
    }

    /// <summary>
    /// Reconnects only when the socket is not Open. The URI is fetched from the client service on
    /// each reconnect.
    /// </summary>
    private async ValueTask Connect(CancellationToken cancellationToken)
    {
        if (_connection.WebSocketState != WebSocketState.Open)
        {
            var url = await _lanvoTecClientService.GetWebSocketUri("/ws/v2/dr-sync-public/upload-status");
            await _connection.ConnectAsync(url, cancellationToken);
        }
    }
    public ValueTask DisposeAsync()
    {
        // The null-conditional returns a completed ValueTask when there is no connection.
        return _connection?.DisposeAsync() ?? ValueTask.CompletedTask;
    }
}
