/*
 * Declares how a client builds and connects a ClientWebSocket, then moves data over it in chunks,
 * with a timeout on each receive, send and close call. Creation and connection are separate steps,
 * and receive results can be checked for connection errors.
 */
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Services.MoveServer.Dto;
using System.Net.WebSockets;

namespace LorriNo.Move.Client.Services.WebSocketClientService
{
    /// <summary>
    /// These wrap the ClientWebSocket extensions behind an interface.
    /// </summary>
    public interface IWebSocketClientService
    {
        /// <summary>
        /// Takes the socket returned by CreateClientWebSocket, so a socket is created first and
        /// connected in a later call.
        /// </summary>
        Task ConnectClientWebSocket(ClientWebSocket clientWebSocket, CancellationToken cancellationToken);
        Task<ClientWebSocket> CreateClientWebSocket(string guid);
        Task<string> GetToken(bool forceRefresh = false);
        /// <summary>
        /// Given the last receive result, throws when it signals a connection error.
        /// </summary>
        Task ThrowIfWebSocketConnectionError(ClientWebSocket clientWebSocket, WebSocketReceiveResult res, CancellationToken stoppingToken);
        Task<WebSocketReceiveResult> ReceiveResultWithTimeout(ClientWebSocket clientWebSocket, ArraySegment<byte> fileSegment, TimeSpan timeout, CancellationToken cancellationToken);
        /// <summary>
        /// With endOfMessage false, later calls can send the rest of the same message in further
        /// chunks of the same message type.
        /// </summary>
        Task SendChunkWithTimeout(ClientWebSocket clientWebSocket, ArraySegment<byte> fileSegment, WebSocketMessageType webSocketMessageType, bool endOfMessage, TimeSpan timeout, CancellationToken cancellationToken);
        /// <summary>
        /// Closes only the sending side, so data can still be received afterwards.
        /// </summary>
        Task CloseOutputWithTimeout(ClientWebSocket clientWebSocket, WebSocketCloseStatus closeStatus, string statusDescription, TimeSpan timeout, CancellationToken cancellationToken);
    }
}
