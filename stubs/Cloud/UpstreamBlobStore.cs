// Stands in for the LanvoTec cloud's upstream blob store (dp-blobstore-public-service) as the blob
// store service (021) calls it over gRPC: PushService.Push, PullService.Pull and
// PullService.ListRemoteBlobChunkInfo, open to a client token. What is pushed is kept in a blob store
// of its own, the SQLite persistence, under {StoreFolder}/blobstore.
using System.Buffers;
using System.Security.Cryptography.X509Certificates;
using Akka.Actor;
using Akka.DependencyInjection;
using Akka.Hosting;
using Akka.Streams;
using Akka.Streams.Dsl;
using Garrato.BlobStore;
using Garrato.BlobStore.Actors;
using Garrato.BlobStore.Client;
using Garrato.BlobStore.Client.Service.Services;
using Garrato.BlobStore.Configuration;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Persistence.Sqlite;
using Garrato.BlobStore.Persistence.Sqlite.Actors;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using Garrato.BlobStore.Persistence.Sqlite.Services;
using Garrato.BlobStore.Proto.Sync;
using Garrato.BlobStore.Streams;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core.Features;
using Status = Grpc.Core.Status;

namespace Cloud;

public static class UpstreamBlobStore
{
    /// <summary>
    /// gRPC comes as HTTP/2 without TLS on the same port as the rest. Without TLS, Kestrel serves
    /// HTTP/2 on an endpoint that also serves HTTP/1.1 only when the connection says it negotiated
    /// h2, so a connection that opens with the HTTP/2 preface is marked so.
    /// </summary>
    public static void Add(WebApplicationBuilder builder)
    {
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.AllowAlternateSchemes = true;
            kestrel.ConfigureEndpointDefaults(listen => listen.Use(next => async connection =>
            {
                var read = await connection.Transport.Input.ReadAtLeastAsync(Http2Preface.Length);
                var preface = read.Buffer.Length >= Http2Preface.Length && read.Buffer.Slice(0, Http2Preface.Length).ToArray().SequenceEqual(Http2Preface);
                connection.Transport.Input.AdvanceTo(read.Buffer.Start);
                if (preface)
                {
                    var h2 = new NegotiatedHttp2();
                    connection.Features.Set<ITlsConnectionFeature>(h2);
                    connection.Features.Set<ITlsApplicationProtocolFeature>(h2);
                }

                await next(connection);
            }));
        });
        builder.Services.AddGrpc(o => o.MaxReceiveMessageSize = o.MaxSendMessageSize = 64 * 1024 * 1024);
        builder.Services.AddSingleton(sp =>
        {
            var root = Path.Combine(sp.GetRequiredService<CloudStore>().Folder, "blobstore");
            return new BlobStoreOptions
            {
                ChunkStorePath = Path.Combine(root, "ChunkStore") + Path.DirectorySeparatorChar,
                BlobStorePersistence = $"Data Source={Path.Combine(root, "ChunkStore.db")}; Pooling=True;"
            };
        });
        builder.Services.AddSingleton<ISqliteProvider, SqliteProvider>();
        builder.Services.AddTransient<IFileService, FileService>();
        builder.Services.AddTransient<IBlobStorePersistence, SqliteBlobStorePersistence>();
        builder.Services.AddSingleton<IActorFactory>(_ =>
        {
            var actorFactory = new DefaultActorFactory();
            actorFactory.RegisterCallBack<StoreChunkDispatcherActor>((system, _) =>
                StoreChunkDispatcherActor.Props(DependencyResolver.For(system).Resolver, actorFactory));
            actorFactory.RegisterCallBack<ChunkContainerActor>((system, args) =>
                ChunkContainerActor.Props(DependencyResolver.For(system).Resolver, args[0].ToString()!, args[1].ToString()!));
            return actorFactory;
        });
        builder.Services.AddAkka("BlobTransfer", akka => akka.WithActors((system, registry, resolver) =>
        {
            var actorFactory = resolver.GetService<IActorFactory>()!;
            registry.Register<DatabaseActor>(system.ActorOf(DatabaseActor.Props(resolver, actorFactory), "database-actor"));
            registry.Register<FetchChunkDispatcherActor>(system.ActorOf(FetchChunkDispatcherActor.Props(resolver), "fetch-chunk-dispatcher"));
        }));
        builder.Services.AddSingleton(sp => sp.GetRequiredService<ActorSystem>().Materializer());
    }

    public static void Map(WebApplication app)
    {
        app.Services.GetRequiredService<ISqliteProvider>().InitializeDatabase().GetAwaiter().GetResult();
        app.MapGrpcService<UpstreamPushService>();
        app.MapGrpcService<UpstreamPullService>();
    }

    private static readonly byte[] Http2Preface = "PRI * HTTP/2.0"u8.ToArray();

    private class NegotiatedHttp2 : ITlsConnectionFeature, ITlsApplicationProtocolFeature
    {
        public X509Certificate2? ClientCertificate { get; set; }

        public ReadOnlyMemory<byte> ApplicationProtocol => "h2"u8.ToArray();

        public Task<X509Certificate2?> GetClientCertificateAsync(CancellationToken cancellationToken) => Task.FromResult(ClientCertificate);
    }

    public static CloudInstallation Authorize(CloudStore store, ServerCallContext context) =>
        store.FindByToken(context.RequestHeaders.GetValue("authorization"))
        ?? throw new RpcException(new Status(StatusCode.Unauthenticated, "Unknown client token"));

    public static async Task<Garrato.BlobStore.BlobInformation> Find(IBlobStorePersistence persistence, string blobId, CancellationToken cancellationToken)
    {
        var found = Guid.TryParse(blobId, out var id) ? await persistence.GetBlobInformationAsync(id, cancellationToken) : new OneOf.Types.NotFound();
        return found.Match(info => info, _ => throw new RpcException(new Status(StatusCode.NotFound, $"Blob {blobId} not found")));
    }

    /// <summary>
    /// Every chunk of the tree under the top hash, the top one included.
    /// </summary>
    public static IAsyncEnumerable<ChunkInformation> Tree(IBlobStorePersistence persistence, ActorMaterializer materializer, string hash, short level, CancellationToken cancellationToken) =>
        Source.Single(new ChunkInformation(hash, level, -1))
            .RealiseAllHashes(level, persistence, new RijndaelEncryptionProvider(), cancellationToken)
            .RunAsAsyncEnumerable(materializer);
}

/// <summary>
/// Answers each message of the pushing side in turn: which chunks are missing here, storing the
/// chunks sent, counting the tree's references and keeping the top hash under the blob's id.
/// </summary>
public class UpstreamPushService(CloudStore store, IBlobStorePersistence persistence, ActorMaterializer materializer, ILogger<UpstreamPushService> logger)
    : PushService.PushServiceBase
{
    public override async Task Push(IAsyncStreamReader<SyncDestination> requestStream, IServerStreamWriter<SyncSource> responseStream, ServerCallContext context)
    {
        var installation = UpstreamBlobStore.Authorize(store, context);
        var cancellationToken = context.CancellationToken;
        await foreach (var request in requestStream.ReadAllAsync(cancellationToken))
        {
            var reply = new SyncSource();
            switch (request.MessageCase)
            {
                case SyncDestination.MessageOneofCase.Initiate:
                    reply.Initiate = new InitiateRequest();
                    break;
                case SyncDestination.MessageOneofCase.CheckChunkExistence:
                    var missing = persistence.ChunkExistsAsync(request.CheckChunkExistence.Hashes.ToHashSet(), request.CheckChunkExistence.Verify, cancellationToken);
                    reply.CheckChunkExistence = new CheckChunkExistenceResponse { Hashes = { await missing.ToListAsync(cancellationToken) } };
                    break;
                case SyncDestination.MessageOneofCase.TransferChunks:
                    var chunks = request.TransferChunks.Items
                        .Select(i => new ByteChunk(ByteChunk.Create(i.Data.Span, i.Key, -1).Data, new ChunkInformation(i.Key, -1, i.RawLength))).ToList();
                    await persistence.StoreChunks(chunks, false, false, cancellationToken);
                    chunks.ForEach(chunk => chunk.Dispose());
                    logger.LogInformation("Stored {count} chunks pushed by {id}", chunks.Count, installation.InstallationId);
                    reply.TransferChunks = new TransferChunkResponse();
                    break;
                case SyncDestination.MessageOneofCase.InitiateRefCount:
                    var top = request.InitiateRefCount;
                    var tree = UpstreamBlobStore.Tree(persistence, materializer, top.TopHash, (short)top.TopLevel, cancellationToken);
                    await persistence.AdjustRefCountAsync(tree.Select(chunk => chunk.HashOfHash), 1, null, cancellationToken);
                    reply.RefCountReply = new RefCountReply();
                    break;
                case SyncDestination.MessageOneofCase.SetTopHash:
                    var topHash = request.SetTopHash;
                    await persistence.StoreTopHashAsync(Guid.Parse(topHash.BlobStoreId), (short)topHash.Level, topHash.Key, topHash.Length, null, cancellationToken);
                    logger.LogInformation("Keeps blob {blobId} pushed by {id}", topHash.BlobStoreId, installation.InstallationId);
                    reply.SetTopHash = new SetTopHashResponse();
                    break;
            }

            await responseStream.WriteAsync(reply, cancellationToken);
        }
    }
}

/// <summary>
/// Sends a kept blob down its tree as the pulling side asks for it, only the chunks it lacks unless
/// the pull is forced, then its ref count request and a summary; and lists a kept blob's chunks.
/// </summary>
public class UpstreamPullService(CloudStore store, IBlobStorePersistence persistence, ActorMaterializer materializer, ILogger<UpstreamPullService> logger)
    : PullService.PullServiceBase
{
    public override async Task Pull(IAsyncStreamReader<SyncSource> requestStream, IServerStreamWriter<SyncDestination> responseStream, ServerCallContext context)
    {
        var installation = UpstreamBlobStore.Authorize(store, context);
        var cancellationToken = context.CancellationToken;
        await requestStream.MoveNext(cancellationToken);
        var initiate = requestStream.Current.Initiate;
        var info = await UpstreamBlobStore.Find(persistence, initiate.BlobStoreId, cancellationToken);
        await responseStream.WriteAsync(new SyncDestination { Initiate = new InitiateResponse { TopHash = info.Hash, TopLevel = info.Level } }, cancellationToken);

        var report = new SyncReport { BlobStoreId = info.BlobStoreId, TotalBytes = info.Length };
        var options = new SyncFactoryOptions { ForceSync = initiate.ForcePull };
        var tracker = new SyncProgressTracker(info.BlobStoreId, installation.InstallationId, options, new NoOpSyncCheckpointStore(), 0);
        await new SyncFactory(persistence, new PullCallDispatcher(requestStream, responseStream), new RijndaelEncryptionProvider(), tracker, options, logger)
            .Sync(info.Hash, info.Level, report, cancellationToken)
            .RunWith(Sink.Ignore<ChunkInformation>(), materializer);

        await responseStream.WriteAsync(new SyncDestination
        {
            InitiateRefCount = new RefCountRequest { TopHash = info.Hash, TopLevel = info.Level, BlobStoreId = info.BlobStoreId.ToString(), Length = info.Length }
        }, cancellationToken);
        await responseStream.WriteAsync(new SyncDestination
        {
            Done = new Done { TotalChunks = report.TotalChunks, ChunksTransferred = report.ChunksTransferred, TotalBytes = report.TotalBytes, BytesTransferred = report.BytesTransferred }
        }, cancellationToken);
        logger.LogInformation("Sent {count} of {total} chunks of blob {blobId} to {id}", report.ChunksTransferred, report.TotalChunks, info.BlobStoreId, installation.InstallationId);
    }

    public override async Task ListRemoteBlobChunkInfo(ListRemoteBlobChunkInfoRequest request, IServerStreamWriter<ListRemoteBlobChunkInfoResponse> responseStream, ServerCallContext context)
    {
        UpstreamBlobStore.Authorize(store, context);
        var info = await UpstreamBlobStore.Find(persistence, request.BlobId, context.CancellationToken);
        await foreach (var chunk in UpstreamBlobStore.Tree(persistence, materializer, info.Hash, info.Level, context.CancellationToken))
        {
            await responseStream.WriteAsync(new ListRemoteBlobChunkInfoResponse { Hash = chunk.Hash, Level = chunk.Level, Length = chunk.Length }, context.CancellationToken);
        }
    }
}

/// <summary>
/// The sync pipeline's questions put to the pulling side on the open call, one exchange at a time:
/// the levels of the tree run at once, and each answer must meet its question.
/// </summary>
public class PullCallDispatcher(IAsyncStreamReader<SyncSource> requestStream, IServerStreamWriter<SyncDestination> responseStream) : ISyncCallDispatcher
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public async Task<IReadOnlyCollection<string>> ChunkExistsAsync(IEnumerable<string> hashes, bool verify, CancellationToken cancellationToken) =>
        (await Exchange(new SyncDestination { CheckChunkExistence = new CheckChunkExistenceRequest { Hashes = { hashes }, Verify = verify } }, cancellationToken))
        .CheckChunkExistence.Hashes;

    public async Task<IEnumerable<ByteChunk>> TransferChunks(IEnumerable<ByteChunk> chunks, CancellationToken cancellationToken)
    {
        var items = chunks.Select(i => new TransferChunkItem { Key = i.ChunkInformation.Hash, Data = UnsafeByteOperations.UnsafeWrap(i.Data.Memory), RawLength = i.ChunkInformation.Length });
        await Exchange(new SyncDestination { TransferChunks = new TransferChunkRequest { Items = { items } } }, cancellationToken);
        return chunks;
    }

    // The pulling side keeps the top hash and counts the references itself.
    public Task TransferTopHash(string hash, int level, Guid blobStoreId, long length, CancellationToken cancellationToken) => Task.CompletedTask;

    public Task InitiateRefCount(string topHash, int topLevel, CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task<SyncSource> Exchange(SyncDestination message, CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await responseStream.WriteAsync(message, cancellationToken);
            return await requestStream.MoveNext(cancellationToken)
                ? requestStream.Current
                : throw new RpcException(new Status(StatusCode.Cancelled, "The pulling side ended the call"));
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
