/*
 * Adds a per-call timeout to ClientWebSocket connect, send, receive and close operations. Each
 * method creates a timer-based token source for the timeout and links it with the caller's token,
 * so the operation is cancelled by whichever fires first. Both sources are disposed when the
 * method returns. The two close variants first check the socket state and do nothing unless it is
 * Open or CloseReceived.
 */
using LorriNo.Move.Client.Services.MoveServer.Dto;
using System.Net.WebSockets;

namespace LorriNo.Move.Client.Extensions
{
    public static class ClientWebSocketExtensions
    {
        /// <summary>
        /// The result covers at most the segment's capacity, so a message larger than the segment
        /// arrives over several calls, with EndOfMessage false until the last part.
        /// </summary>
        public static async Task<WebSocketReceiveResult> ReceiveResultWithTimeout(this ClientWebSocket clientWebSocket, ArraySegment<byte> fileSegment, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // The timer starts when the source is constructed, so the timeout covers only the
            // awaited call below; for example, a 30-second timeout cancels a receive that is still
            // waiting 30 seconds later.
            using var timedCancellationTokenSource = new CancellationTokenSource(timeout);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timedCancellationTokenSource.Token);

            return await clientWebSocket.ReceiveAsync(fileSegment, cts.Token);
        }

        /// <summary>
        /// Passing endOfMessage as false lets a caller send one message in several chunks, and each
        /// chunk gets its own fresh timeout rather than one shared by the whole message.
        /// </summary>
        public static async Task SendChunkWithTimeout(this ClientWebSocket clientWebSocket, ArraySegment<byte> fileSegment, WebSocketMessageType webSocketMessageType, bool endOfMessage, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using var timedCancellationTokenSource = new CancellationTokenSource(timeout);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timedCancellationTokenSource.Token);

            await clientWebSocket.SendAsync(fileSegment, webSocketMessageType, endOfMessage, cts.Token);
        }

        /// <summary>
        /// The timeout bounds the whole connect handshake, not just opening the socket.
        /// </summary>
        public static async Task ConnectWithTimeout(this ClientWebSocket clientWebSocket, Uri uri, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using var timedCancellationTokenSource = new CancellationTokenSource(timeout);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timedCancellationTokenSource.Token);

            await clientWebSocket.ConnectAsync(uri, cts.Token);
        }

        public static async Task CloseWithTimeout(this ClientWebSocket clientWebSocket, WebSocketCloseStatus closeStatus, string statusDescription, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Any other state, such as CloseSent, Closed or Aborted, returns without sending
            // anything and without error.
            if (clientWebSocket.State == WebSocketState.Open || clientWebSocket.State == WebSocketState.CloseReceived)
            {
                using var timedCancellationTokenSource = new CancellationTokenSource(timeout);
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timedCancellationTokenSource.Token);

                await clientWebSocket.CloseAsync(closeStatus, statusDescription, cts.Token);
            }
        }

        /// <summary>
        /// Unlike CloseAsync, CloseOutputAsync only sends the close frame and does not wait for the
        /// peer's close reply.
        /// </summary>
        public static async Task CloseOutputWithTimeout(this ClientWebSocket clientWebSocket, WebSocketCloseStatus closeStatus, string statusDescription, TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (clientWebSocket.State == WebSocketState.Open || clientWebSocket.State == WebSocketState.CloseReceived)
            {
                using var timedCancellationTokenSource = new CancellationTokenSource(timeout);
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timedCancellationTokenSource.Token);

                await clientWebSocket.CloseOutputAsync(closeStatus, statusDescription, cts.Token);
            }
        }
    }
}
