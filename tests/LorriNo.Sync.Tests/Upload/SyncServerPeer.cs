using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Garrato.BlobStore.Grpc;
using Google.Protobuf;
using Grpc.Core;
using LorriNo.Sync.Protobuf;
using LorriNo.Sync.Protobuf.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;

namespace LorriNo.Sync.Tests.Upload;

/// <summary>
/// In-test peers on loopback: the local API's token and server address, the Sync server's REST
/// routes and upload-status WebSocket, and the blob store's Push (HTTP/2, second port).
/// </summary>
public sealed class SyncServerPeer : IAsyncDisposable
{
    public const string Token = "token-1";
    private WebApplication _app = null!;

    public Uri Http { get; private set; } = null!;
    public Uri Grpc { get; private set; } = null!;
    public ConcurrentQueue<string> Authorizations { get; } = new();
    public ConcurrentQueue<WsStatusServiceRequest> Received { get; } = new();
    public ConcurrentQueue<string> Pushed { get; } = new();
    public ConcurrentDictionary<string, string> RestRequests { get; } = new();
    public Dictionary<string, object> RestAnswers { get; } = new();
    public Guid TransmissionId { get; } = Guid.NewGuid();
    public int UploadCompleteErrorCode { get; set; }

    public static async Task<SyncServerPeer> Start()
    {
        var peer = new SyncServerPeer();
        int[] ports = [FreePort(), FreePort()];
        peer.Http = new Uri($"http://127.0.0.1:{ports[0]}/");
        peer.Grpc = new Uri($"http://127.0.0.1:{ports[1]}");
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k =>
        {
            // The output folder's appsettings.json names 007's endpoints; the peer takes none of them.
            k.Configure(builder.Configuration.GetSection("none"));
            k.Listen(IPAddress.Loopback, ports[0]);
            k.Listen(IPAddress.Loopback, ports[1], o => o.Protocols = HttpProtocols.Http2);
        });
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(peer);
        var app = peer._app = builder.Build();
        app.UseWebSockets();
        app.MapGet("/config/ServerAddress/{protocol}", () => peer.Http.ToString());
        app.MapGet("/Token", () => Token);
        app.MapPost("/api/dr-sync-public-ws/v2/{**route}", async (HttpContext context, string route) =>
        {
            peer.Authorizations.Enqueue(context.Request.Headers.Authorization.ToString());
            peer.RestRequests[route] = await new StreamReader(context.Request.Body).ReadToEndAsync();
            return peer.RestAnswers.TryGetValue(route, out var answer) ? Results.Json(answer) : Results.NotFound();
        });
        app.Map("/ws/v2/dr-sync-public/upload-status", peer.UploadStatus);
        app.MapGrpcService<BlobStorePush>();
        await app.StartAsync();
        return peer;
    }

    private async Task UploadStatus(HttpContext context)
    {
        Authorizations.Enqueue(context.Request.Headers.Authorization.ToString());
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var buffer = new byte[64 * 1024];
        while (await socket.ReceiveAsync(buffer, default) is { MessageType: not WebSocketMessageType.Close } received)
        {
            var request = WsStatusServiceRequest.Parser.ParseFrom(buffer, 0, received.Count);
            Received.Enqueue(request);
            var answer = Answer(request);
            if (answer != null)
                await socket.SendAsync(answer.ToByteArray(), WebSocketMessageType.Binary, true, default);
        }
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
    }

    /// <summary>
    /// FileProgress is a notification: the client waits for no answer.
    /// </summary>
    private WsStatusServiceResponse? Answer(WsStatusServiceRequest request) => request.MessageTypeCase switch
    {
        WsStatusServiceRequest.MessageTypeOneofCase.StartUpload => new() { StartUpload = new() { Result = new() { TransmissionId = ByteString.CopyFrom(TransmissionId.ToByteArray()) } } },
        WsStatusServiceRequest.MessageTypeOneofCase.FileComplete => new() { FileComplete = new() { Result = new() { Succeeded = true, UniqueFileId = request.FileComplete.UniqueFileId } } },
        WsStatusServiceRequest.MessageTypeOneofCase.UploadComplete => UploadCompleteErrorCode == 0
            ? new() { UploadComplete = new() { Result = new() { Succeeded = true } } }
            : new() { UploadComplete = new() { Error = new GrpcErrorResult { ErrorCode = UploadCompleteErrorCode, Message = "Scanning" } } },
        _ => null
    };

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private class BlobStorePush(SyncServerPeer peer) : BlobStore.BlobStoreBase
    {
        public override async Task Push(PushRequest request, IServerStreamWriter<PushResponse> responseStream, ServerCallContext context)
        {
            peer.Pushed.Enqueue(request.BlobStoreId);
            await responseStream.WriteAsync(new() { SyncProgress = new() { TotalBytes = 10, BytesTransferred = 4 } });
            await responseStream.WriteAsync(new() { SyncSuccess = new() { TotalBytes = 10, BytesTransferred = 10, TotalChunks = 1, ChunksTransferred = 1 } });
        }
    }
}
