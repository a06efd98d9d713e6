using System.Text;
using System.Text.Json.Nodes;
using Autofac;
using Garrato.BlobStore;
using Garrato.BlobStore.Tests.Service;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Tests.ClientApi;
using LorriNo.Sync.Client;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Client.Options;
using LorriNo.Sync.Client.Stores;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static LanvoTec.Tests.ClientApi.ClientApiFixture;
using SyncProgram = LorriNo.Sync.Client.Program;

namespace LorriNo.Sync.Tests.Client;

/// <summary>
/// The Sync service (007) started in-process through its CreateHostBuilder, in a fresh working
/// folder, against stubs/Cloud, 021 and 018 (installation P), each a process. One 018 gives the
/// cloud as the Sync server's address, the other a port where nothing answers, so that a task
/// stays in its first call to the server; 021's upstream store is the cloud's, through the first.
/// </summary>
public abstract class SyncServiceTests(ClientApiFixture f) : IAsyncLifetime
{
    private protected static Task<(string Link, string SilentLink, BlobStoreService BlobStore)>? _peers;
    protected readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    protected readonly string _cli = $"http://127.0.0.1:{FreePort()}";
    IHost? _host;

    protected ClientApiFixture F => f;

    protected IHost Host => _host!;

    public Task InitializeAsync() => _peers ??= StartPeers();

    public async Task DisposeAsync()
    {
        await _host!.StopAsync();
        _host.Dispose();
    }

    async Task<(string, string, BlobStoreService)> StartPeers()
    {
        var link = await Link(f.CloudUrl);
        var blobStore = await BlobStoreService.Start(link);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => blobStore.DisposeAsync().AsTask().Wait();
        return (link, await Link($"http://127.0.0.1:{FreePort()}/"), blobStore);
    }

    /// <summary>
    /// 018 as installation P in a folder of its own, naming serverAddress as the Sync server's.
    /// </summary>
    async Task<string> Link(string serverAddress)
    {
        var folder = Directory.CreateDirectory(Path.Combine(f.Root, Guid.NewGuid().ToString("N"))).FullName;
        await Seed(folder, new Installation { InstallationId = P, Identity = PUser.ToString(), Name = "P", OsType = "Linux" }, "p-secret");
        var link = $"http://127.0.0.1:{FreePort()}";
        f.Start(folder, "LanvoTec.Client.API.dll", new StringBuilder(),
            ["--console", "--urls", link, .. f.Settings().Select(s => $"--{s.Key}={s.Value}"), $"--GarratoCloud:ConnectionInfo:http={serverAddress}"]);
        using var http = new HttpClient();
        await Until(async () => (await http.GetAsync(link + "/Token")).IsSuccessStatusCode);
        return link;
    }

    protected async Task<IConfigurationList> Start(string link, int fileScannerWaitTime = 30, Action<ContainerBuilder>? container = null)
    {
        var peer = (await _peers!).BlobStore;
        Directory.SetCurrentDirectory(_folder);
        // The options of a start with -c and --fsWaitTime, the rest as the command line defaults them.
        _host = SyncProgram.CreateHostBuilder(new ApplicationOptions
            {
                IsConsoleApplication = true, FileScannerWaitTime = fileScannerWaitTime, RemoteFileStoreType = RemoteFileStoreType.Samba
            })
            .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ShipClientUrl"] = link,
                ["BlobTransferGrpcUrl"] = peer.Uri,
                ["ConnectionStrings:BlobStore"] = $"Data Source={Path.Combine(peer.Root, "store", "ChunkStore.db")};Pooling=False",
                ["Kestrel:Endpoints:Grpc:Url"] = _cli,
                ["Kestrel:Endpoints:Grpc:Protocols"] = "Http2"
            }))
            .ConfigureContainer(container ?? (_ => { }))
            .Build();
        // The write semaphore is static, so shared by every host in this process: a host that an
        // earlier test stopped in the middle of a write may leave it taken. Either it is taken here
        // and given back, or, still held after the wait, it is freed.
        await SyncContext.WriteSemaphore.WaitAsync(TimeSpan.FromSeconds(30));
        SyncContext.WriteSemaphore.Release();
        await _host.MigrateDbContext();
        await _host.StartAsync();
        return _host.Services.GetRequiredService<IConfigurationList>();
    }

    /// <summary>
    /// Blob transfers (Push or Pull) for which held answers true wait until their run is cancelled;
    /// the others go to the service's own.
    /// </summary>
    protected static Action<ContainerBuilder> Hold(Func<string, bool> held) =>
        b => b.RegisterDecorator<IBlobTransferSyncService>((_, _, inner) => new HeldTransfers(inner, held));

    sealed class HeldTransfers(IBlobTransferSyncService inner, Func<string, bool> held) : IBlobTransferSyncService
    {
        public async Task<SyncReport> Push(Guid blobStoreFileId, Guid correlationId, IProgress<long> progress, CancellationToken cancellationToken = default)
        {
            if (held("Push"))
                await Task.Delay(Timeout.Infinite, cancellationToken);
            return await inner.Push(blobStoreFileId, correlationId, progress, cancellationToken);
        }

        public async Task<SyncReport> Pull(Guid blobFileId, Guid syncClientId, IProgress<long> progressCallback, CancellationToken stoppingToken = default)
        {
            if (held("Pull"))
                await Task.Delay(Timeout.Infinite, stoppingToken);
            return await inner.Pull(blobFileId, syncClientId, progressCallback, stoppingToken);
        }
    }

    /// <summary>
    /// The LorriNo.Sync configurations of stubs/Cloud's data file, which it reads at every request.
    /// </summary>
    protected void Configure(params (Guid Id, string Name, bool IsSource, string Location)[] tasks) =>
        ConfigureTasks(tasks.Select(t => (t.Id, new JsonObject { ["name"] = t.Name, ["isSource"] = t.IsSource, ["location"] = t.Location })).ToArray());

    protected void ConfigureTasks(params (Guid Id, JsonObject Task)[] tasks)
    {
        var file = Path.Combine(f.Root, "data.json");
        var data = JsonNode.Parse(File.ReadAllText(file))!;
        data["configurations"]!["LorriNo.Sync"] = new JsonObject(tasks.Select(t => KeyValuePair.Create(t.Id.ToString(), (JsonNode?)t.Task)));
        File.WriteAllText(file, data.ToJsonString());
    }

    protected static string Folder() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The first value the query finds in the service's database, for the task ($task).
    /// </summary>
    protected object? Scalar(string query, Guid task)
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(_folder, "SyncContext.sqlite3")}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = query;
        command.Parameters.AddWithValue("$task", task.ToString().ToUpperInvariant());
        return command.ExecuteScalar();
    }
}
