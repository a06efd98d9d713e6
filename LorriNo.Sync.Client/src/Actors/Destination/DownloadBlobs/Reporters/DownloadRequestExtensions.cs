/*
 * Sends the download-status messages of a WebSocket session as protobuf WsDownloadStatusRequest
 * frames and turns the server's replies into result objects. A caller starts with DownloadStart,
 * whose reply supplies the download id. FileProgress and FileComplete send that id as
 * TransmissionId, and DownloadComplete sends it as DownloadId. Guids travel as the 16 bytes of
 * Guid.ToByteArray. Calls that need an answer use Send and parse the returned bytes as a
 * WsDownloadStatusResponse, while progress uses Notify and waits for nothing.
 */
using LorriNo.Sync.BlobTransferStatus;
using LorriNo.Sync.Client.Actors.Destination.DownloadBlobs.Reporters.Model;
using LorriNo.Sync.Client.Net;
using LorriNo.Sync.Protobuf.DownloadState;
using Google.Protobuf;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Actors.Destination.DownloadBlobs.Reporters;

static class DownloadRequestExtensions
{
    /// <summary>
    /// Has no catch, so transport or parse exceptions reach the caller; an error reported by the
    /// server is logged as a warning and returned as an error result.
    /// </summary>
    public static async Task<WsStartDownloadResult> DownloadStart(
        this IWebSocketConnection connection, 
        Guid taskId, 
        Guid destinationId, 
        ILogger logger, 
        CancellationToken cancellationToken)
    {
        logger.LogDebug("Sending DownloadStart message to the server");
        
        // The passed destinationId goes in the DownloadId field, but the id returned in the reply
        // is the one later calls must use.
        var req = new WsDownloadStatusRequest()
        {
            StartDownload = new StartDownloadRequest()
            {
                TaskId = ByteString.CopyFrom(taskId.ToByteArray()),
                DownloadId = ByteString.CopyFrom(destinationId.ToByteArray())
            }
        };
        
        var reply = await connection
            .Send(req.ToByteArray(), cancellationToken)
            .ConfigureAwait(false);

        var res = WsDownloadStatusResponse.Parser.ParseFrom(reply.ToArray());
        
        if (res.StartDownload.Error != null)
        {
            logger.LogWarning("Starting download for task {TaskId} failed with error: {Error}", taskId, res.StartDownload.Error.Message);
            return Result<WsStartDownloadResult>.CreateError(res.StartDownload.Error.Message);
        }
        
        // Converts the server's 16 bytes back with the Guid constructor that matches ToByteArray's
        // byte order.
        var downloadId = new Guid(res.StartDownload.Result.DownloadId.ToByteArray());
        return new WsStartDownloadResult(downloadId);
    }

    /// <summary>
    /// Reports the bytes transferred so far for one file without waiting for any answer.
    /// </summary>
    public static void FileProgress(
        this IWebSocketConnection connection, 
        Guid taskId, 
        Guid downloadId, 
        Guid blobStoreFileId,
        long progressBytes, 
        ILogger logger, 
        CancellationToken cancellationToken)
    {
        // This catch only sees exceptions thrown while building the request or starting the send;
        // a failure of the Notify task itself is left to Forget and never reaches it.
        try
        {
            logger.LogDebug("Sending FileProgress message to the server; Bytes Made Good: {BytesMadeGood:N0}", progressBytes);
        
            var req = new WsDownloadStatusRequest()
            {
                DownloadFileProgress = new DownloadFileProgressRequest()
                {
                    BlobStoreFileId = ByteString.CopyFrom(blobStoreFileId.ToByteArray()),
                    ProgressBytes = progressBytes,
                    TaskId = ByteString.CopyFrom(taskId.ToByteArray()),
                    TransmissionId = ByteString.CopyFrom(downloadId.ToByteArray())
                }
            };
            
            // Fire and forget
            connection
                .Notify(req.ToByteArray(), cancellationToken)
                .Forget();
        }
        catch (Exception ex)
        {
            logger.LogWarning("An exception occurred while transmitting the file progress status: error: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Tells the server one file is done; every failure, including transport exceptions, comes back
    /// as an error result carrying the message instead of a throw.
    /// </summary>
    public static async Task<WsDownloadFileCompleteResponse> FileComplete(
        this IWebSocketConnection connection, 
        Guid taskId, 
        Guid downloadId,
        Guid blobStoreFileId, 
        long transmittedBytes,
        ILogger logger, 
        CancellationToken cancellationToken)
    {
        try
        {
            logger.LogDebug("Sending FileComplete message to the server");

            var req = new WsDownloadStatusRequest()
            {
                DownloadFileComplete = new DownloadFileCompleteRequest()
                {
                    BlobStoreFileId = ByteString.CopyFrom(blobStoreFileId.ToByteArray()),
                    TaskId = ByteString.CopyFrom(taskId.ToByteArray()),
                    TransmissionId = ByteString.CopyFrom(downloadId.ToByteArray()),
                    TransmittedBytes = transmittedBytes
                }
            };
            
            var reply = await connection
                .Send(req.ToByteArray(), cancellationToken)
                .ConfigureAwait(false);

            var res = WsDownloadStatusResponse.Parser.ParseFrom(reply.ToArray());
            
            if (res.DownloadFileComplete.Error != null)
            {
                return Result<WsDownloadFileCompleteResponse>.CreateError(res.DownloadFileComplete.Error.Message);
            }

            return new WsDownloadFileCompleteResponse();
        }
        catch (Exception ex)
        {
            return Result<WsDownloadFileCompleteResponse>.CreateError(ex.Message);
        }
    }

    /// <summary>
    /// Ends the whole download named by the id from DownloadStart; an error reported by the server
    /// comes back as an error result.
    /// </summary>
    public static async Task<WsDownloadCompleteResponse> DownloadComplete(
        this IWebSocketConnection connection, 
        Guid taskId, 
        Guid downloadId, 
        ILogger logger, 
        CancellationToken cancellationToken)
    {
        try
        {
            logger.LogDebug("Sending DownloadComplete message to the server");
        
            var req = new WsDownloadStatusRequest()
            {
                DownloadComplete = new DownloadCompleteRequest()
                {
                    TaskId = ByteString.CopyFrom(taskId.ToByteArray()),
                    DownloadId = ByteString.CopyFrom(downloadId.ToByteArray())
                }
            };
        
            var reply = await connection
                .Send(req.ToByteArray(), cancellationToken)
                .ConfigureAwait(false);

            var res = WsDownloadStatusResponse.Parser.ParseFrom(reply.ToArray());
            if (res.DownloadComplete.Error != null)
            {
                return Result<WsDownloadCompleteResponse>.CreateError(res.DownloadComplete.Error.Message);
            }

            return new WsDownloadCompleteResponse();
        }
        catch (Exception ex) when(ex is not System.Net.WebSockets.WebSocketException)
        {
            // The filter lets WebSocketExceptions propagate to the caller, while any other
            // exception, such as a parse failure, becomes an error result.
            return Result<WsDownloadCompleteResponse>.CreateError(ex.Message);
        }
    }
}
