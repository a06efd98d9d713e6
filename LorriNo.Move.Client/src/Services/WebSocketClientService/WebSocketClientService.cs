/*
 * Builds, connects and drives the client WebSocket used to talk to the move server, delegating
 * send, receive and close to timeout-aware extension methods. CreateClientWebSocket must run first
 * to attach the bearer token and package headers, and then ConnectClientWebSocket opens the
 * socket. ConnectClientWebSocket derives the ws/wss endpoint from a server URL that
 * GetMoveServerUri resolves once and caches in _baseUrl. After a receive,
 * ThrowIfWebSocketConnectionError turns an unsuccessful result into an exception, and for most
 * errors it force-closes the socket first.
 */
using System.Net.WebSockets;
using LanvoTec.Services.DigitalPlaformClient;
using LorriNo.Move.Client.Extensions;
using LorriNo.Move.Client.Helpers;
using LorriNo.Move.Client.Services.MoveServer.Exceptions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LorriNo.Move.Client.Services.WebSocketClientService;

public class WebSocketClientService : IWebSocketClientService
{
    private readonly ILanvoTecClientService _lanvoTecClientService;
    private readonly ILogger<IWebSocketClientService> _logger;
    /// <summary>
    /// Null until the first ConnectClientWebSocket call; after that it is reused for the life of
    /// this instance.
    /// </summary>
    private Uri _baseUrl;
    private readonly ApplicationOptions _applicationOptions;

    public WebSocketClientService(
        ILanvoTecClientService lanvotecClientService,
        ApplicationOptions applicationOptions,
        ILogger<IWebSocketClientService> logger)
    {
        _applicationOptions = applicationOptions;
        _lanvoTecClientService = lanvotecClientService;
        _logger = logger;
    }

    public async Task<ClientWebSocket> CreateClientWebSocket(string guid)
    {
        var clientWebSocket = new ClientWebSocket();
        // The token is read once here, so the header keeps whatever value GetToken returned when
        // the socket was created.
        clientWebSocket.Options.SetRequestHeader("Authorization", "Bearer " + await GetToken(false));
        // The same guid is sent as both PackageId and CorrelationId.
        clientWebSocket.Options.SetRequestHeader("PackageId", guid);
        clientWebSocket.Options.SetRequestHeader("CorrelationId", guid);
        clientWebSocket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        return clientWebSocket;
    }

    public async Task ConnectClientWebSocket(ClientWebSocket clientWebSocket, CancellationToken cancellationToken)
    {
        var moveBaseUrl = await GetMoveServerUri();
        var websocketBaseUrl = moveBaseUrl.Scheme == "https"
            ? new Uri(UriHelper.CombineUri(
                    "wss://" + moveBaseUrl.Host + ":" + moveBaseUrl.Port,
                    moveBaseUrl.AbsolutePath,
                    "ws"
                )
            )
            : new Uri(UriHelper.CombineUri(
                "ws://" + moveBaseUrl.Host + ":" + moveBaseUrl.Port,
                moveBaseUrl.AbsolutePath,
                "ws")
            );

        _logger.LogDebug($"Connecting to move server websocket on {websocketBaseUrl}");
        // Connecting may wait up to ten minutes unless cancellationToken fires first.
        await clientWebSocket.ConnectWithTimeout(websocketBaseUrl, TimeSpan.FromMinutes(10), cancellationToken);
        _logger.LogTrace("Websocket connection successfully established");
    }

    public async Task ThrowIfWebSocketConnectionError(
        ClientWebSocket clientWebSocket,
        WebSocketReceiveResult res,
        CancellationToken stoppingToken)
    {
        try
        {
            // Malware-scan errors and the "package does not exist" ArgumentException are rethrown
            // with the socket left as is. Every other exception triggers a forced close before it
            // is rethrown.
            WebSocketStatusDescription.EnsureSuccessfulConnection(res);
        }
        // We must catch all of the following exceptions to prevent a close
        catch (MalwareScanException)
        {
            throw;
        }
        catch (ArgumentException mrae) when (mrae.Message == "The requested package does not exist")
        {
            // Normal flow for creating
            throw;
        }
        catch (Exception)
        {
            // If res carries no close status, CloseStatus.Value throws. The inner catch swallows
            // that, so the original exception still propagates.
            try
            {
                // force close the connection with the server to prevent a hang
                await clientWebSocket.CloseWithTimeout(res.CloseStatus.Value, res.CloseStatusDescription,
                    TimeSpan.FromMinutes(10), stoppingToken);
            }
            catch (Exception)
            {
                // we can ignore any errors as it is a forced close
            }

            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
    }

    public async Task<string> GetToken(bool forceNew)
    {
        var gotToken = await _lanvoTecClientService.GetToken(forceNew);
        return gotToken;
    }

    public async Task<WebSocketReceiveResult> ReceiveResultWithTimeout(
        ClientWebSocket clientWebSocket, ArraySegment<byte> fileSegment, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var result = await clientWebSocket.ReceiveResultWithTimeout(
            fileSegment,
            timeout,
            cancellationToken);
        return result;
    }

    public async Task SendChunkWithTimeout(
        ClientWebSocket clientWebSocket, ArraySegment<byte> fileSegment,
        WebSocketMessageType webSocketMessageType, bool endOfMessage, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        await clientWebSocket.SendChunkWithTimeout(fileSegment, webSocketMessageType, endOfMessage, timeout,
            cancellationToken);
    }

    public async Task CloseOutputWithTimeout(ClientWebSocket clientWebSocket, WebSocketCloseStatus closeStatus,
        string statusDescription, TimeSpan timeout, CancellationToken cancellationToken)
    {
        await clientWebSocket.CloseOutputWithTimeout(closeStatus, statusDescription, timeout, cancellationToken);
    }

    private async Task<Uri> GetMoveServerUri()
    {
        // The URL is resolved only on the first call. A non-empty ServerUrl option takes
        // precedence, and an empty or null value falls back to asking the platform client for the
        // "dr-move-public-api" URL.
        if (_baseUrl == null)
        {
            if (!String.IsNullOrEmpty(_applicationOptions.ServerUrl))
            {
                _baseUrl = new Uri(_applicationOptions.ServerUrl);
            }
            else
            {
                _baseUrl = await _lanvoTecClientService.GetServerUrl("dr-move-public-api", false);
            }
        }

        return _baseUrl;
    }
}
