/*
 * Talks to a move server over HTTP for package metadata, acknowledgements, error reports, malware
 * and infection data, package state and package lookup, and over WebSockets for resumable chunked
 * upload and download. Every call first resolves the server base address once and caches it, then
 * either delegates to IHttpClientHelper or builds a bearer-token HttpClient of its own. During a
 * transfer the service subscribes to filter-change and cancellation events; the handlers only set
 * flags, and the transfer loops poll those flags between chunks. Once all bytes are moved, the
 * client sends an MD5 hash for the server to check and then closes the socket normally.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Services.DigitalPlaformClient;
using LorriNo.Move.Client.Extensions;
using LorriNo.Move.Client.Helpers;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Services.CancelTransmissionService;
using LorriNo.Move.Client.Services.Filter;
using LorriNo.Move.Client.Services.Malware;
using LorriNo.Move.Client.Services.MoveServer;
using LorriNo.Move.Client.Services.MoveServer.Dto;
using LorriNo.Move.Client.Services.MoveServer.Exceptions;
using LorriNo.Move.Client.Services.WebSocketClientService;
using Microsoft.Extensions.Logging;
using OneOf;
using OneOf.Types;

namespace LorriNo.Move.Client.Services;

/// <summary>
/// Non-success HTTP statuses are turned into exceptions by CheckForHttpErrors, except the statuses
/// that individual methods first map to a return value (Forbidden, NotFound, NoContent).
/// </summary>
public class MoveServerService : IMoveServerService
{
    /// <summary>
    /// Case-insensitive matching lets server JSON whose property casing differs from the DTO
    /// properties still bind; only some deserializations below pass these options.
    /// </summary>
    private JsonSerializerOptions _options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IFilterService _filterService;
    private readonly ILanvoTecClientService _lanvoTecClientService;
    private readonly IWebSocketClientService _webSocketClientService;
    private readonly ILogger<IMoveServerService> _logger;
    private readonly IHttpClientHelper _httpClientHelper;
    private readonly ICancelTransmissionService _cancelTransmissionService;

    /// <summary>
    /// Set by the filter-change handler and cleared by whichever transfer loop next sees it; upload
    /// and download share this single field.
    /// </summary>
    private bool _parametersChange;

    /// <summary>
    /// Volatile because the cancellation handlers write these flags while a transfer loop keeps
    /// reading them between chunks.
    /// </summary>
    private volatile bool _uploadPackageCancelled;
    private volatile bool _downloadPackageCancelled;

    /// <summary>
    /// Null until the first GetMoveServerUri call, after which every path is built from this cached
    /// value.
    /// </summary>
    private Uri _baseUrl;
    private readonly ApplicationOptions _applicationOptions;
    private const string _cancellingCloseDescription = "cancelling";

    public MoveServerService(
        IHttpClientFactory httpClientFactory,
        IFilterService filterService,
        ILanvoTecClientService lanvotecClientService,
        IWebSocketClientService webSocketClientService,
        IHttpClientHelper httpClientHelper,
        ApplicationOptions applicationOptions,
        ICancelTransmissionService cancelTransmissionService,
        ILogger<IMoveServerService> logger)
    {
        _applicationOptions = applicationOptions;
        _httpClientFactory = httpClientFactory;
        _filterService = filterService;
        _lanvoTecClientService = lanvotecClientService;
        _webSocketClientService = webSocketClientService;
        _httpClientHelper = httpClientHelper;
        _logger = logger;
        _cancelTransmissionService = cancelTransmissionService;
        _parametersChange = false;
        _uploadPackageCancelled = false;
        _downloadPackageCancelled = false;
    }

    /// <summary>
    /// A non-empty ServerUrl in the options wins; otherwise the address is fetched from the
    /// platform client service under the "dr-move-public-api" key. Either way the result is cached,
    /// so the lookup happens only while _baseUrl is still null.
    /// </summary>
    private async Task<Uri> GetMoveServerUri()
    {
        if (_baseUrl == null)
        {

            if (!string.IsNullOrEmpty(_applicationOptions.ServerUrl))
            {
                _baseUrl = new Uri(_applicationOptions.ServerUrl);
                return _baseUrl;
            }

            _baseUrl = await _lanvoTecClientService.GetServerUrl("dr-move-public-api", false);
        }
        return _baseUrl;
    }

    /// <summary>
    /// Passes forceNew straight through; with false the platform client service may hand back a
    /// token it already holds.
    /// </summary>
    public async Task<string> GetToken(bool forceNew)
    {
        var token = await _lanvoTecClientService.GetToken(forceNew);
        return token;
    }

    /// <summary>
    /// The awaited result is discarded because the call only needs to fill _baseUrl, which the next
    /// line reads directly.
    /// </summary>
    private async Task<string> GetMoveServerPath(string relativePath)
    {
        await GetMoveServerUri();
        string moveServerPath = UriHelper.CombineUri(_baseUrl.AbsoluteUri, relativePath);
        return moveServerPath;
    }

    /// <summary>
    /// Each call yields a new named client that the caller disposes through using. The correlation
    /// id is written in "N" format, 32 hex digits without hyphens, and the timeout is raised to
    /// five minutes for every request on this client.
    /// </summary>
    private async Task<HttpClient> CreateHttpClient(Guid? correlationId)
    {
        var token = await GetToken(forceNew: false);

        var client = _httpClientFactory.CreateClient(nameof(IMoveServerService));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (correlationId.HasValue)
        {
            client.DefaultRequestHeaders.Add("CorrelationId", correlationId.Value.ToString("N"));
        }
        client.Timeout = TimeSpan.FromMinutes(5); // Set the timeout to 5 minutes
        return client;
    }

    /// <summary>
    /// Forbidden is returned without throwing so the caller can treat it as a refusal; every other
    /// failure status throws from CheckForHttpErrors. The cancellation token is not handed to the
    /// helper.
    /// </summary>
    public async Task<HttpStatusCode> PostMetaInformation(PackageDto package, CancellationToken stoppingToken)
    {
        string moveServerPath = await GetMoveServerPath("v1/Package/Metadata");

        _logger.LogDebug("Posting metadata to " + moveServerPath);

        var result = await _httpClientHelper.PostMetaInformation(package, moveServerPath);

        if (result.StatusCode == HttpStatusCode.Forbidden)
        {
            return result.StatusCode;
        }

        await result.CheckForHttpErrors();

        return result.StatusCode;
    }

    /// <summary>
    /// Guid.Parse throws FormatException for a malformed id, but only after the path has been built
    /// and logged. An empty body gives an empty sequence instead of a deserialization error.
    /// </summary>
    public async Task<IEnumerable<PackageDto>> GetMetaInformation(string guid, CancellationToken stoppingToken)
    {
        string moveServerPath = await GetMoveServerPath($"v1/Package/MetaData/{guid}");

        _logger.LogDebug($"Getting metadata from {moveServerPath}");

        var result = await _httpClientHelper.GetMetaInformation(Guid.Parse(guid), moveServerPath, stoppingToken);

        await result.CheckForHttpErrors();

        var json = await result.Content.ReadAsStringAsync();

        if (string.IsNullOrEmpty(json))
        {
            return Enumerable.Empty<PackageDto>();
        }

        var response = JsonSerializer.Deserialize<IEnumerable<PackageDto>>(json, _options);

        return response;
    }

    /// <summary>
    /// A 404 becomes the NotFound case of the OneOf result rather than an exception; the package id
    /// doubles as the CorrelationId header.
    /// </summary>
    public async Task<OneOf<GetMalwareInformationDto, NotFound>> GetMalwareInformation(Guid packageId, CancellationToken stoppingToken)
    {
        string moveServerPath = await GetMoveServerPath($"v1/Package/{packageId}/infectedfiles");
        _logger.LogDebug($"Getting infected files information from {moveServerPath}");
        using var client = await CreateHttpClient(packageId);

        var result = await client.GetAsync(moveServerPath, stoppingToken);

        if (result.StatusCode == HttpStatusCode.NotFound)
        {
            return new NotFound();
        }

        await result.CheckForHttpErrors();

        var response = await result.Content.ReadFromJsonAsync<GetMalwareInformationDto>(_options);

        return response;
    }

    /// <summary>
    /// Posts the file list as JSON with no correlation header; any failure status throws.
    /// </summary>
    public async Task AcknowledgeQuarantinedFiles(Guid packageId, IEnumerable<QuaranteneFileDto> quaranteneFiles, CancellationToken cancellationToken)
    {
        string moveServerPath = await GetMoveServerPath($"v1/Package/{packageId}/quarantinefiles");

        using var client = await CreateHttpClient(null);

        var result = await client.PostAsJsonAsync(moveServerPath, quaranteneFiles, cancellationToken);
        await result.CheckForHttpErrors();
    }

    public async Task Acknowledge(AcknowledgeDto acknowledgement, CancellationToken stoppingToken)
    {
        string moveServerPath = await GetMoveServerPath("v1/Package/Acknowledge");

        _logger.LogDebug("Sending acknowledgement to " + moveServerPath);

        var result = await _httpClientHelper.Acknowledge(acknowledgement, moveServerPath, stoppingToken);
        await result.CheckForHttpErrors();
    }

    /// <summary>
    /// isSource only selects the source or destination endpoint; the DTOs are posted unchanged.
    /// </summary>
    public async Task ReportTaskErrors(IEnumerable<TaskErrorDto> taskErrorsDto, bool isSource, CancellationToken cancellationToken)
    {
        var actionResult = isSource ? "sourcetaskerrors" : "destinationtaskerrors";
        string moveServerPath = await GetMoveServerPath($"v1/Package/{actionResult}");

        _logger.LogDebug("Sending task error to " + moveServerPath);

        var result = await _httpClientHelper.ReportTaskErrors(taskErrorsDto, moveServerPath, cancellationToken);
        await result.CheckForHttpErrors();
    }

    public async Task ReportFileErrors(IEnumerable<ErrorFileDto> fileErrorsDto, bool isSource, CancellationToken cancellationToken)
    {
        var actionResult = isSource ? "sourcefileerrors" : "destinationfileerrors";
        string moveServerPath = await GetMoveServerPath($"v1/Package/{actionResult}");

        _logger.LogDebug("Sending file errors to " + moveServerPath);

        var result = await _httpClientHelper.ReportTaskErrors(fileErrorsDto, moveServerPath, cancellationToken);
        await result.CheckForHttpErrors();
    }

    /// <summary>
    /// Sends the hash as a complete binary message, then waits up to five minutes for the server's
    /// single reply in a 4096-byte buffer. Whether that reply counts as failure is left to
    /// ThrowIfWebSocketConnectionError; the upload path expects a MalwareScanException that can
    /// surface here.
    /// </summary>
    private async Task ValidateHash(ClientWebSocket clientWebSocket, byte[] hash, CancellationToken stoppingToken)
    {
        _logger.LogInformation("Validating package hash.");

        byte[] buffer = new byte[4096];

        await _webSocketClientService.SendChunkWithTimeout(clientWebSocket, new ArraySegment<byte>(hash), WebSocketMessageType.Binary, true, TimeSpan.FromMinutes(10), stoppingToken);

        _logger.LogInformation($"Waiting for end of download");
        var receiveResult = await _webSocketClientService.ReceiveResultWithTimeout(clientWebSocket, new ArraySegment<byte>(buffer), TimeSpan.FromMinutes(5), stoppingToken);
        await _webSocketClientService.ThrowIfWebSocketConnectionError(clientWebSocket, receiveResult, stoppingToken);
    }

    /// <summary>
    /// The Offset header tells the server where to resume. The server first sends the total length
    /// as 8 bytes, or closes with the cancelling description. Chunks are then received and handed
    /// to storingAction until the message ends or the server closes. Afterwards the client sends
    /// the final byte count and the MD5 of the stored data, and closes.
    /// </summary>
    public async Task<TransferStatus> DownloadPackageInChunks(
        Guid guid,
        MoveConfig config,
        Func<byte[], Task> storingAction,
        Func<byte[]> getFileMD5,
        long offset,
        CancellationToken stoppingToken)
    {
        using var clientWebSocket = await _webSocketClientService.CreateClientWebSocket(guid.ToString());

        clientWebSocket.Options.SetRequestHeader("Offset", offset.ToString());
        clientWebSocket.Options.SetRequestHeader("Protocol", "Download");

        await _webSocketClientService.ConnectClientWebSocket(clientWebSocket, stoppingToken);

        // BufferSize caps how many bytes a single receive can return.
        var buffer = new byte[config.BufferSize];
        ArraySegment<byte> fileSegment = new ArraySegment<byte>(buffer, 0, buffer.Length);

        // Exactly one Int64 worth of bytes.
        var contentLengthBuffer = new byte[8];
        _logger.LogDebug("Receiving content length from move server.");
        var res = await _webSocketClientService.ReceiveResultWithTimeout(clientWebSocket, new ArraySegment<byte>(contentLengthBuffer), TimeSpan.FromMinutes(5), stoppingToken);
        await _webSocketClientService.ThrowIfWebSocketConnectionError(clientWebSocket, res, stoppingToken);

        // Package was cancelled
        if (res.CloseStatus == WebSocketCloseStatus.NormalClosure && res.CloseStatusDescription == _cancellingCloseDescription)
        {
            return await HandleDownloadPackageCancelled(clientWebSocket, config.Guid, guid, stoppingToken);
        }

        // BitConverter uses machine byte order; on a little-endian host the bytes 00 10 00 00 00
        // 00 00 00 read as 4096.
        var contentLength = BitConverter.ToInt64(contentLengthBuffer);

        _logger.LogInformation($"Starting download for package with id {guid} from offset {offset} where total file length is {contentLength}");

        // The count starts at the offset, so every figure sent to the server is an absolute
        // position: resuming at 1000 and receiving 500 bytes reports 1500.
        long bytesDownloaded = offset;

        // Send acknowledgement every minute of downloaded package
        var timeToSendAck = TimeSpan.FromMinutes(1);
        var lastAck = DateTime.UtcNow;

        try
        {
            // When offset already reaches the length, nothing is received or subscribed, and
            // control goes straight to the final count and hash exchange using the length message
            // as res.
            if (offset < contentLength)
            {
                _filterService.ParametersChanged += ParametersChanged;
                _cancelTransmissionService.DownloadPackageCancelled += DownloadPackageCancelled;

                // Checked right after subscribing, so a cancellation recorded before the handler
                // was attached is still caught.
                if (_cancelTransmissionService.CheckIfPackageCancelling(config.Guid, guid))
                {
                    return await HandleDownloadPackageCancelled(clientWebSocket, config.Guid, guid, stoppingToken);
                }

                do
                {
                    // The flag only means some parameter changed; CanDownload decides whether this
                    // transfer may go on, and the flag is cleared in both outcomes.
                    if (_parametersChange)
                    {
                        if (!_filterService.CanDownload(config, out var reason))
                        {
                            // Closing only the output side with the reason text lets the server
                            // see why the client stopped.
                            await _webSocketClientService.CloseOutputWithTimeout(clientWebSocket, WebSocketCloseStatus.InternalServerError, reason.ReasonDescription, TimeSpan.FromMinutes(10), stoppingToken);
                            _parametersChange = false;
                            return TransferStatus.TransferFailure(Status.FilterChange, reason.ReasonDescription);
                        }

                        // Did not hit condition above, so we can reset the flag
                        _parametersChange = false;
                    }

                    // Check if package was cancelled
                    if (_downloadPackageCancelled)
                    {
                        // The event only raises a flag; the transfer stops only if the cancel
                        // service confirms this config and package pair. Otherwise the flag is
                        // cleared and receiving continues.
                        if (_cancelTransmissionService.CheckIfPackageCancelling(config.Guid, guid))
                        {
                            return await HandleDownloadPackageCancelled(clientWebSocket, config.Guid, guid, stoppingToken);
                        }

                        _downloadPackageCancelled = false;
                    }

                    // Receive the file as chunks of data
                    res = await _webSocketClientService.ReceiveResultWithTimeout(clientWebSocket, fileSegment, TimeSpan.FromMinutes(5), stoppingToken);
                    // bytesDownloaded is updated before the close check, so it already includes
                    // this receive's count when the loop breaks on a close frame.
                    bytesDownloaded += res.Count;

                    // A close from the server ends the loop early; ThrowIfWebSocketConnectionError
                    // after the finally block judges that close status.
                    if (res.CloseStatus != null) break;

                    // At most one progress report per minute, sent as a non-final binary frame of
                    // 8 bytes. It goes out before the current chunk is stored, so the count
                    // already includes that chunk.
                    if (lastAck < DateTime.UtcNow - timeToSendAck)
                    {
                        await _webSocketClientService.SendChunkWithTimeout(clientWebSocket, new ArraySegment<byte>(BitConverter.GetBytes(bytesDownloaded)), WebSocketMessageType.Binary, false, TimeSpan.FromMinutes(10), stoppingToken);
                        lastAck = DateTime.UtcNow;
                    }
                    // A receive may fill only part of the buffer, so only the bytes received are
                    // stored.
                    await storingAction(fileSegment.Slice(0, res.Count).ToArray());
                }
                while (res.EndOfMessage == false);
            }
        }
        catch (TaskCanceledException)
        {
            // Returns a Cancelled status without closing the socket only when the caller's token
            // was cancelled; a cancellation from any other source is rethrown.
            _logger.LogDebug("Transfer stopped");

            // Task was cancelled because of user
            if (stoppingToken.IsCancellationRequested)
            {
                return TransferStatus.TransferFailure(Status.Cancelled, "Operation cancelled");
            }

            throw;
        }
        catch (Exception ex)
        {
            // Any other failure closes the output with InternalServerError and the exception
            // message, so the server learns of it, and then rethrows.
            _logger.LogError("Exception when downloading package; Error: {Error}.", ex.Message);

            await _webSocketClientService.CloseOutputWithTimeout(clientWebSocket, WebSocketCloseStatus.InternalServerError, ex.Message, TimeSpan.FromMinutes(10), stoppingToken);

            throw;
        }
        finally
        {
            // The finally runs on every exit, including the early returns inside the loop, so
            // neither handler stays attached after this call.
            _filterService.ParametersChanged -= ParametersChanged;
            _cancelTransmissionService.DownloadPackageCancelled -= DownloadPackageCancelled;
        }

        // res holds either the last chunk receive or, when the loop was skipped, the length
        // receive.
        await _webSocketClientService.ThrowIfWebSocketConnectionError(clientWebSocket, res, stoppingToken);

        // Send a confirmation of how many bytes the client has recieved.
        await _webSocketClientService.SendChunkWithTimeout(clientWebSocket, new ArraySegment<byte>(BitConverter.GetBytes(bytesDownloaded)), WebSocketMessageType.Binary, true, TimeSpan.FromMinutes(10), stoppingToken);

        // Called only after every storingAction has completed, so the hash covers all data stored
        // for the package.
        var computedFileMd5 = getFileMD5();

        await ValidateHash(clientWebSocket, computedFileMd5, stoppingToken); // Validate file hash

        _logger.LogDebug("Closing websocket connection");
        // Empty description on a normal closure marks a successful transfer.
        await clientWebSocket.CloseWithTimeout(WebSocketCloseStatus.NormalClosure, "", TimeSpan.FromMinutes(10), stoppingToken);
        _logger.LogTrace("Websocket connection closed.");

        return TransferStatus.TransferSuccess();
    }

    /// <summary>
    /// The ContentLength header carries the full stream length, and the server answers with 8 bytes
    /// giving how much it already holds, or closes with the cancelling description. The stream must
    /// support Length and Seek. All remaining bytes go out as a single WebSocket message spread
    /// across frames, followed by the MD5 of the whole stream.
    /// </summary>
    public async Task<TransferStatus> UploadPackageInChunks(
        Guid guid,
        Stream multiFile,
        MoveConfig config,
        CancellationToken stoppingToken)
    {
        using var clientWebSocket = await _webSocketClientService.CreateClientWebSocket(guid.ToString());

        clientWebSocket.Options.SetRequestHeader("ContentLength", multiFile.Length.ToString());
        clientWebSocket.Options.SetRequestHeader("Protocol", "Upload");

        await _webSocketClientService.ConnectClientWebSocket(clientWebSocket, stoppingToken);

        var offsetBuffer = new byte[8];
        _logger.LogDebug("Receiving offset from move server.");
        var receivedOffset = await _webSocketClientService.ReceiveResultWithTimeout(clientWebSocket, new ArraySegment<byte>(offsetBuffer), TimeSpan.FromMinutes(5), stoppingToken);
        await _webSocketClientService.ThrowIfWebSocketConnectionError(clientWebSocket, receivedOffset, stoppingToken);

        // Package was cancelled
        if (receivedOffset.CloseStatus == WebSocketCloseStatus.NormalClosure && receivedOffset.CloseStatusDescription == _cancellingCloseDescription)
        {
            var transferStatus = await HandleUploadPackageCancelled(clientWebSocket, config.Guid, guid, stoppingToken);
            return transferStatus;
        }

        // Get the desired seek and of the bytes already sent.
        var offset = BitConverter.ToInt64(offsetBuffer);

        _logger.LogInformation($"Starting upload for package with id {guid} from offset {offset} where total file length is {multiFile.Length}");

        var buffer = new byte[config.BufferSize];
        int read = 0;
        // Example: Length 10000, offset 4000, BufferSize 4096 gives one read of 4096 bytes (total
        // 8096, not final) and then one of 1904 bytes (total 10000, final).
        long bytesUploaded = offset;
        ArraySegment<byte> fileSegment = new ArraySegment<byte>(buffer, 0, buffer.Length);

        // Moves to the first byte the server lacks, so resumed uploads do not resend data.
        multiFile.Seek(offset, SeekOrigin.Begin);

        try
        {
            _filterService.ParametersChanged += ParametersChanged;
            _cancelTransmissionService.UploadPackageCancelled += UploadPackageCancelled;

            if (_cancelTransmissionService.CheckIfPackageCancelling(config.Guid, guid))
            {
                var transferStatus = await HandleUploadPackageCancelled(clientWebSocket, config.Guid, guid, stoppingToken);
                return transferStatus;
            }

            // Send the file in chunks
            while (bytesUploaded < multiFile.Length)
            {
                // Same filter handling as the download, except that a refused upload is closed
                // with a full close handshake rather than an output-only close.
                if (_parametersChange)
                {
                    if (!_filterService.CanUpload(config, out var reason))
                    {
                        // Close to reason is reicieved in the server response
                        await clientWebSocket.CloseWithTimeout(WebSocketCloseStatus.InternalServerError, reason.ReasonDescription, TimeSpan.FromMinutes(10), stoppingToken);
                        _parametersChange = false;
                        return TransferStatus.TransferFailure(Status.FilterChange, reason.ReasonDescription);
                    }

                    // Did not hit condition above, so we can reset the flag
                    _parametersChange = false;
                }

                // A raised flag stops the upload only if the cancel service confirms this pair;
                // otherwise it is cleared and sending continues.
                if (_uploadPackageCancelled)
                {
                    if (_cancelTransmissionService.CheckIfPackageCancelling(config.Guid, guid))
                    {
                        var transferStatus = await HandleUploadPackageCancelled(clientWebSocket, config.Guid, guid, stoppingToken);
                        return transferStatus;
                    }

                    _uploadPackageCancelled = false;
                }

                // A read can return fewer bytes than the buffer holds, so only the first read
                // bytes are sent.
                read = await multiFile.ReadAsync(buffer, 0, buffer.Length);
                bytesUploaded += read;
                // endOfMessage becomes true only when the running total equals Length, which marks
                // the last frame of the message.
                await _webSocketClientService.SendChunkWithTimeout(clientWebSocket, fileSegment.Slice(0, read), WebSocketMessageType.Binary, bytesUploaded == multiFile.Length, TimeSpan.FromMinutes(10), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // OperationCanceledException also covers TaskCanceledException; only the caller's own
            // cancellation becomes a Cancelled status, and anything else is rethrown.
            _logger.LogDebug("Transfer stopped");

            // Task was cancelled because of user
            if (stoppingToken.IsCancellationRequested)
            {
                return TransferStatus.TransferFailure(Status.Cancelled, "Operation cancelled");
            }

            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError("Exception when uploading package; Error: {Error}.", ex.Message);
            // Closes with the exception message so the server sees the cause, then rethrows.
            await clientWebSocket.CloseWithTimeout(WebSocketCloseStatus.InternalServerError, ex.Message, TimeSpan.FromMinutes(10), stoppingToken);

            throw;
        }
        finally
        {
            // Detaches both handlers on every exit path, early returns included.
            _filterService.ParametersChanged -= ParametersChanged;
            _cancelTransmissionService.UploadPackageCancelled -= UploadPackageCancelled;
        }

        // Validate file hash
        multiFile.Seek(0, SeekOrigin.Begin);
        // Rewinding means the hash covers the whole stream, including bytes sent in earlier
        // sessions, which matches the full package the server holds.
        using var md5 = MD5.Create();

        var fileHash = md5.ComputeHash(multiFile);

        try
        {
            // A MalwareScanException still closes the socket normally before being rethrown to the
            // caller; other exceptions pass up without this close.
            await ValidateHash(clientWebSocket, fileHash, stoppingToken);
        }
        catch (MalwareScanException)
        {
            await clientWebSocket.CloseWithTimeout(WebSocketCloseStatus.NormalClosure, "", TimeSpan.FromMinutes(10), stoppingToken);
            throw;
        }

        _logger.LogDebug("Closing websocket connection");
        await clientWebSocket.CloseWithTimeout(WebSocketCloseStatus.NormalClosure, "", TimeSpan.FromMinutes(10), stoppingToken);
        _logger.LogTrace("Websocket connection closed.");

        return TransferStatus.TransferSuccess();
    }
    /// <summary>
    /// Tells the server over HTTP that the package cancellation was handled; any failure status
    /// throws.
    /// </summary>
    public async Task AcknowledgePackageCancelled(PackageCancelledDto requestDto, CancellationToken stoppingToken)
    {
        string moveServerPath = await GetMoveServerPath("v1/Package/packagecancelled");

        _logger.LogDebug($"Sending acknowledgement that package {requestDto.PackageId} cancelled to {moveServerPath}");

        var result = await _httpClientHelper.AcknowledgePackageCancelled(requestDto, moveServerPath, stoppingToken);
        await result.CheckForHttpErrors();
    }

    /// <summary>
    /// Ordering: the socket output is closed first, the flag is cleared, then the cancel service is
    /// asked to cancel the upload and mark the package cancelled. The result is an UploadCancel
    /// failure status rather than an exception.
    /// </summary>
    private async Task<TransferStatus> HandleUploadPackageCancelled(ClientWebSocket clientWebSocket, Guid moveConfigId, Guid packageId, CancellationToken stoppingToken)
    {

        await _webSocketClientService.CloseOutputWithTimeout(clientWebSocket, WebSocketCloseStatus.NormalClosure, "Package cancelled", TimeSpan.FromMinutes(10), stoppingToken);
        _uploadPackageCancelled = false;
        await _cancelTransmissionService.CancelUploadPackage(moveConfigId, packageId, stoppingToken);
        _cancelTransmissionService.MarkPackageCancelled(moveConfigId, packageId);
        return TransferStatus.TransferFailure(Status.UploadCancel, $"Upload package {packageId} cancelled");
    }

    /// <summary>
    /// Unlike the upload counterpart, this only closes the output, clears the flag and logs; it
    /// does not call the cancel service.
    /// </summary>
    private async Task<TransferStatus> HandleDownloadPackageCancelled(ClientWebSocket clientWebSocket, Guid moveConfigId, Guid packageId, CancellationToken stoppingToken)
    {
        await _webSocketClientService.CloseOutputWithTimeout(clientWebSocket, WebSocketCloseStatus.NormalClosure, "Package cancelled", TimeSpan.FromMinutes(10), stoppingToken);
        _downloadPackageCancelled = false;
        _logger.LogInformation("Package {PackageId} cancelled during download", packageId);
        return TransferStatus.TransferFailure(Status.DownloadCancel, $"Download package {packageId} cancelled");
    }

    /// <summary>
    /// The hashes are serialized with default options. A declared Content-Length of 0 yields null,
    /// while a JSON null body yields an empty sequence; when Content-Length is absent the body is
    /// still read.
    /// </summary>
    public async Task<IEnumerable<MalwareHashDto>?> CheckMalwareFilesHashes(IEnumerable<string> fileHashes, CancellationToken stoppingToken)
    {
        string moveServerPath = await GetMoveServerPath("v1/Malware/CheckMalwareFilesHashes");
        _logger.LogDebug($"Checking malware hashes from {moveServerPath}");
        using var client = await CreateHttpClient(null);

        var jsonContent = JsonSerializer.Serialize(fileHashes);
        var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

        var result = await client.PostAsync(moveServerPath, content, stoppingToken);

        await result.CheckForHttpErrors();

        if (result.Content.Headers.ContentLength == 0)
        {
            return null;
        }

        var response = await result.Content.ReadFromJsonAsync<IEnumerable<MalwareHashDto>>(stoppingToken);

        return response ?? [];
    }

    /// <summary>
    /// A 404 means the server has no state for this package and yields null instead of throwing;
    /// the package id is sent as the correlation id.
    /// </summary>
    public async Task<PackageStateDto?> GetPackageState(Guid packageId, CancellationToken ct)
    {
        var relativePath = $"v1/Package/{packageId}/state";
        var uriString = await GetMoveServerPath(relativePath);

        using var client = await CreateHttpClient(packageId);
        var result = await client.GetAsync(uriString, ct);

        if (result.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        await result.CheckForHttpErrors();

        var dto = await result.Content.ReadFromJsonAsync<PackageStateDto>(_options, ct);
        return dto;
    }

    /// <summary>
    /// Posts to the same infectedfiles path that GetMalwareInformation reads with GET. A declared
    /// zero-length response returns null and a JSON null body an empty sequence.
    /// </summary>
    public async Task<IEnumerable<DtoMoveInfectedFileInfoResponse>> RegisterPackageInfections(
        Guid packageId,
        IEnumerable<InfectedFileInfoDto> infectedFiles,
        CancellationToken cancellationToken)
    {
        var url = await GetMoveServerPath($"v1/Package/{packageId}/infectedfiles");

        using var client = await CreateHttpClient(null);

        var result = await client.PostAsJsonAsync(url, infectedFiles, cancellationToken);

        await result.CheckForHttpErrors();

        if (result.Content.Headers.ContentLength == 0)
        {
            return null;
        }

        var response = await result.Content.ReadFromJsonAsync<IEnumerable<DtoMoveInfectedFileInfoResponse>>(cancellationToken);

        return response ?? [];
    }
    /// <summary>
    /// A linked token source lets either the caller's token or a 30-second timer, started once the
    /// client exists, cancel both the post and the body read. SpecifyKind labels ModificationTime
    /// as UTC without converting it, so 1970-01-01 00:01:40 becomes 100 seconds. A 204 or 404 means
    /// no matching package and yields null.
    /// </summary>
    public async Task<Guid?> FindPackageId(IEnumerable<DuaFile> files, Guid driveConfigId, CancellationToken ct)
    {
        var url = await GetMoveServerPath($"v1/Package/FindPackageId?driveConfigId={driveConfigId}");

        using var client = await CreateHttpClient(null);
        using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        requestCts.CancelAfter(TimeSpan.FromSeconds(30)); // Cancel after 30 seconds

        var duaFileDtos = files.Select(f => new DuaFileDto
        {
            Hash = f.Hash,
            Filename = f.Filename,
            Path = f.Path,
            Size = f.Size,
            ModificationTime = new DateTimeOffset(DateTime.SpecifyKind(f.ModificationTime, DateTimeKind.Utc)).ToUnixTimeSeconds()
        }).ToArray();


        var result = await client.PostAsJsonAsync(url, duaFileDtos, requestCts.Token);

        if (result.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound)
        {
            return null;
        }

        await result.CheckForHttpErrors();

        var packageId = await result.Content.ReadFromJsonAsync<Guid>(_options, requestCts.Token);

        return packageId;
    }

    /// <summary>
    /// Only raises the flag; the running transfer loop does the actual filter check on its next
    /// pass.
    /// </summary>
    private void ParametersChanged(object sender, EventArgs e)
    {
        _parametersChange = true;
    }

    /// <summary>
    /// Runs on the cancel service's event; the upload loop confirms the specific package before
    /// stopping.
    /// </summary>
    private void UploadPackageCancelled(object sender, EventArgs e)
    {
        _logger.LogInformation("Upload package cancellation requested");
        _uploadPackageCancelled = true;
    }

    /// <summary>
    /// Download counterpart; the loop confirms the config and package pair before acting on this
    /// flag.
    /// </summary>
    private void DownloadPackageCancelled(object sender, EventArgs e)
    {
        _logger.LogInformation("Download package cancellation requested");
        _downloadPackageCancelled = true;
    }
}
