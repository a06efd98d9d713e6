using System.IO.Pipelines;
using System.Threading.Channels;
using Akka.Actor;
using Akka.DependencyInjection;
using Akka.Hosting;
using Akka.Streams;
using Akka.Streams.Dsl;
using Garrato.BlobStore.Actors;
using Garrato.BlobStore.Configuration;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.DeDuplication;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Persistence.Sqlite;
using Garrato.BlobStore.Persistence.Sqlite.Actors;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using Garrato.BlobStore.Persistence.Sqlite.Services;
using Garrato.BlobStore.Streams;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Garrato.BlobStore.Tests;

/// <summary>
/// The SQLite persistence with its actors, joined as the blob store service joins them, over a folder.
/// </summary>
sealed class Store : IAsyncDisposable
{
    private readonly IHost _host;
    public IBlobStorePersistence Persistence => _host.Services.GetRequiredService<IBlobStorePersistence>();
    public ISqliteProvider Provider => _host.Services.GetRequiredService<ISqliteProvider>();
    private ActorMaterializer Materializer => _host.Services.GetRequiredService<ActorMaterializer>();

    private Store(IHost host) => _host = host;

    public static async Task<Store> Open(string root)
    {
        var builder = Host.CreateApplicationBuilder();
        var options = new BlobStoreOptions
        {
            ChunkStorePath = Path.Combine(root, "ChunkStore") + Path.DirectorySeparatorChar,
            BlobStorePersistence = $"Data Source={Path.Combine(root, "ChunkStore.db")}; Pooling=True;"
        };
        builder.Services.AddSingleton(options);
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

        var host = builder.Build();
        await host.StartAsync();
        await host.Services.GetRequiredService<ISqliteProvider>().InitializeDatabase();
        return new Store(host);
    }

    /// <summary>
    /// As BlobStoreGrpcServer.Store: chunker into the store runner.
    /// </summary>
    public async Task<Guid> Put(byte[] data)
    {
        var result = new ChunkStoreRunner(Persistence, Materializer, 4)
            .Run(Source.Channel<ByteChunk>(16, false, BoundedChannelFullMode.Wait), CancellationToken.None);
        await new Chunker(32736).ChunkAsync(result.writer, PipeReader.Create(new MemoryStream(data)));
        return await result.rootHash;
    }

    private async Task<BlobInformation> Info(Guid id) =>
        (await Persistence.GetBlobInformationAsync(id, CancellationToken.None)).AsT0;

    /// <summary>
    /// Every chunk of the blob's hash tree, from the top hash down.
    /// </summary>
    private IAsyncEnumerable<ChunkInformation> Tree(BlobInformation info) =>
        Source.Single(new ChunkInformation(info.Hash, info.Level, -1))
            .RealiseAllHashes(info.Level, Persistence, new RijndaelEncryptionProvider(), CancellationToken.None)
            .RunAsAsyncEnumerable(Materializer);

    /// <summary>
    /// As BlobStoreGrpcServer.Delete: lower every chunk of the tree, then drop the top key.
    /// </summary>
    public async Task Delete(Guid id)
    {
        await Persistence.AdjustRefCountAsync(Tree(await Info(id)).Select(x => x.HashOfHash), -1);
        await Persistence.DeleteTopKeyAsync(id);
    }

    public async Task<byte[]> Fetch(Guid id)
    {
        var info = await Info(id);
        var encryption = new RijndaelEncryptionProvider();
        var parts = await Source.Single(new ChunkInformation(info.Hash, info.Level, -1))
            .RealiseLeafHashes(info.Level, Persistence, encryption, CancellationToken.None)
            .Select(c => c.Hash).Grouped(32).FetchChunks(Persistence, encryption)
            .RunAsAsyncEnumerable(Materializer).ToListAsync();
        return parts.SelectMany(buffers => buffers).SelectMany(buffer => buffer.Memory.ToArray()).ToArray();
    }

    public async Task<long[]> RefCounts(Guid id) =>
        await Tree(await Info(id)).Select(c => c.HashOfHash).Distinct()
            .Select(h => Provider.GetChunkInformation(h).RefCount).ToArrayAsync();

    public async ValueTask DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
    }
}

public class SqliteStoreTests
{
    [Fact]
    public async Task Reference_counts_rise_on_store_and_fall_on_delete()
    {
        await using var store = await Store.Open(Directory.CreateTempSubdirectory().FullName);
        var data = CoreTests.RandomBytes(300_000, 2);

        var first = await store.Put(data);
        Assert.All(await store.RefCounts(first), count => Assert.Equal(1, count));
        var second = await store.Put(data);
        Assert.All(await store.RefCounts(second), count => Assert.Equal(2, count));

        await store.Delete(first);
        Assert.All(await store.RefCounts(second), count => Assert.Equal(1, count));
        Assert.Equal(data, await store.Fetch(second));
    }

    [Fact]
    public async Task A_delete_during_a_recount_leaves_the_shared_chunks_in_the_recount()
    {
        await using var store = await Store.Open(Directory.CreateTempSubdirectory().FullName);
        var data = CoreTests.RandomBytes(300_000, 5);
        var first = await store.Put(data);
        var second = await store.Put(data);

        store.Provider.SetNonMaintenanceChunksRefCountTo(-10000);
        await store.Delete(first);

        Assert.All(await store.RefCounts(second), count => Assert.Equal(-10000, count));
    }

    [Fact]
    public async Task Compaction_removes_dead_chunks_and_keeps_live_ones_readable()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var dead = CoreTests.RandomBytes(300_000, 3);
        var live = CoreTests.RandomBytes(300_000, 4);
        Guid liveId;
        await using (var store = await Store.Open(root))
        {
            var deadId = await store.Put(dead);
            liveId = await store.Put(live);
            await store.Delete(deadId);
        }

        // Reopened, so the container written above is no longer the one being appended to.
        await using var reopened = await Store.Open(root);
        Assert.True(await reopened.Persistence.RemoveZeroRefCountChunksAsync(true, DateTime.UtcNow, CancellationToken.None) > 0);
        Assert.Equal(live, await reopened.Fetch(liveId));
    }
}
