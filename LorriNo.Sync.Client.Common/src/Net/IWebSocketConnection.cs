using System.Net.WebSockets;

namespace LorriNo.Sync.Client.Net;

public interface IWebSocketConnection : IAsyncDisposable
{
    WebSocketState WebSocketState { get; }

    Task ConnectAsync(Uri uri, CancellationToken cancellationToken);

    Task<Memory<byte>> Send(Memory<byte> request, CancellationToken cancellationToken);

    ValueTask Notify(Memory<byte> request, CancellationToken cancellationToken);
}
