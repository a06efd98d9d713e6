/*
 * Wraps a single ClientWebSocket that authenticates with a bearer token from the token service.
 * ConnectAsync must succeed before Send or Notify can use the socket. Send writes one binary
 * message and reads one complete reply. Notify only writes. DisposeAsync attempts a graceful close
 * before disposing. A connect failure whose message contains 403 triggers one token refresh and
 * one more connect attempt.
 */
using LorriNo.Sync.Client.Services.TokenService;
using System.Net.WebSockets;
using Microsoft.Net.Http.Headers;
using Polly;

namespace LorriNo.Sync.Client.Net
{
    public sealed class WebSocketConnection : IWebSocketConnection, IAsyncDisposable
    {
        private readonly ITokenService _tokenService;

        public WebSocketConnection(ITokenService tokenService)
        {
            _tokenService = tokenService;
        }

        /// <summary>
        /// Null until ConnectAsync runs; it is replaced on every connect attempt.
        /// </summary>
        private ClientWebSocket? _wsClient;

        /// <summary>
        /// Reports Closed while no socket has been created yet.
        /// </summary>
        public WebSocketState WebSocketState => _wsClient?.State ?? WebSocketState.Closed;

        public async Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
        {
            // Connect is cancelled after 10 minutes or when the caller's token fires, whichever
            // comes first.
            using var timedCts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timedCts.Token, cancellationToken);
            var policy = Policy
                .Handle<WebSocketException>(ex =>
                {
                    // Only WebSocketExceptions whose message contains 403 are retried; any other
                    // exception propagates immediately.
                    if (ex.Message.Contains("403"))
                    {
                        return true;
                    }

                    return false;
                })
                .RetryAsync(1, onRetryAsync: async (ex, i, c) =>
                {
                    await _tokenService.RefreshToken()
                        .ConfigureAwait(false);
                });

            await policy.ExecuteAsync(async () =>
            {
                // A new ClientWebSocket is created for each attempt, because a ClientWebSocket
                // instance can only be connected once.
                _wsClient = new();
                _wsClient.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                var token = await _tokenService.GetToken();
                _wsClient.Options.SetRequestHeader(HeaderNames.Authorization, "Bearer " + token);
                await _wsClient.ConnectAsync(uri, linkedCts.Token);
            });


        }

        /// <summary>
        /// Throws InvalidOperationException if ConnectAsync has never run. The send and all
        /// receives share the same 10-minute limit, linked with the caller's token.
        /// </summary>
        public async Task<Memory<byte>> Send(Memory<byte> request, CancellationToken cancellationToken)
        {
            if (_wsClient == null)
                throw new InvalidOperationException("Not connected");

            using var timedCts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timedCts.Token, cancellationToken);

            await _wsClient.SendAsync(request, WebSocketMessageType.Binary, true, linkedCts.Token);

            // The reply is read in 4096-byte chunks and collected in a MemoryStream. For example,
            // a 10000-byte reply arrives as 4096 + 4096 + 1808 bytes.
            var buffer = new byte[4096];
            var memoryStream = new MemoryStream();

            var result = await _wsClient.ReceiveAsync(new ArraySegment<byte>(buffer), linkedCts.Token);
            // If the server answers with a close frame, the close is acknowledged and an empty
            // Memory (default) is returned instead of a reply.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await _wsClient.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, linkedCts.Token)
                    .ConfigureAwait(false);
                return default;
            }

            await memoryStream.WriteAsync(buffer, 0, result.Count);
            // Keeps reading until the frame that ends the message, so a reply is never returned in
            // part.
            while (!result.EndOfMessage)
            {
                result = await _wsClient.ReceiveAsync(new ArraySegment<byte>(buffer), linkedCts.Token);
                await memoryStream.WriteAsync(buffer, 0, result.Count);
            }

            memoryStream.Position = 0;
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Sends without waiting for a reply. It returns a completed ValueTask and does nothing
        /// when not connected.
        /// </summary>
        public ValueTask Notify(Memory<byte> request, CancellationToken cancellationToken)
            => _wsClient?.SendAsync(request, WebSocketMessageType.Binary, true, cancellationToken) ?? default;

        public async ValueTask DisposeAsync()
        {
            try
            {
                // The close handshake is only attempted while the socket is Open or CloseReceived,
                // is capped at 10 seconds, and any exception it throws is swallowed so that
                // Dispose still runs.
                if (_wsClient?.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await _wsClient.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cts.Token);
                }
            }
            catch
            {
            }

            _wsClient?.Dispose();
        }
    }
}
