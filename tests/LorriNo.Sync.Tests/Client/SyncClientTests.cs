using System.Text;
using System.Text.Json.Nodes;
using Akka.Actor;
using Garrato.BlobStore.Tests.Service;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Tests.ClientApi;
using LorriNo.Sync.Client.Grpc;
using LorriNo.Sync.Client.Options;
using LorriNo.Sync.Client.Stores;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static LanvoTec.Tests.ClientApi.ClientApiFixture;
using LorriNo.Sync.Client;
using SyncProgram = LorriNo.Sync.Client.Program;

namespace LorriNo.Sync.Tests.Client;

/// <summary>
/// The Sync service (007) started in-process through its CreateHostBuilder, in a fresh working
/// folder, against stubs/Cloud, 021 and 018 (installation P), each a process. One 018 gives the
/// cloud as the Sync server's address, the other a port where nothing answers, so that a task
/// stays in its first call to the server.
/// </summary>
[Collection("ClientApi")]
public class SyncClientTests(ClientApiFixture f) : IAsyncLifetime
{
    static Task<(string Link, string SilentLink, BlobStoreService BlobStore)>? _peers;
    static readonly object ConfigChanged = new { topic = "LorriNo.Sync.ConfigChanged", message = "", serviceNames = new[] { "LorriNo.Sync.Client" } };
    readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    readonly string _cli = $"http://127.0.0.1:{FreePort()}";
    IHost? _host;

    public Task InitializeAsync() => _peers ??= StartPeers();

    public async Task DisposeAsync()
    {
        await _host!.StopAsync();
        _host.Dispose();
    }

    [Fact]
    public async Task Configurations_of_the_cloud_become_tasks_and_follow_its_changes()
    {
        Guid source = Guid.NewGuid(), destination = Guid.NewGuid();
        Configure((source, "S", true, Folder()), (destination, "D", false, Folder()));
        var tasks = await Start((await _peers!).SilentLink);
        await Until(() => Names(tasks) == "D,S");
        Assert.True(File.Exists(Path.Combine(_folder, "SyncContext.sqlite3")));

        Configure((source, "S2", true, Folder()), (Guid.NewGuid(), "A", false, Folder()));
        await f.Notify(ConfigChanged);
        await Until(() => Names(tasks) == "A,S2");
    }

    [Fact]
    public async Task ReloadConfigs_answers_success_and_takes_the_cloud_configurations()
    {
        var first = (Guid.NewGuid(), "A", true, Folder());
        Configure(first);
        var tasks = await Start((await _peers!).SilentLink);
        await Until(() => Names(tasks) == "A");

        Configure(first, (Guid.NewGuid(), "R", false, Folder()));
        var method = new Method<ReloadConfigsRequest, ReloadConfigsResponse>(MethodType.Unary, "cli.SyncClientCli", "ReloadConfigs",
            Marshallers.Create(m => m.ToByteArray(), ReloadConfigsRequest.Parser.ParseFrom),
            Marshallers.Create(m => m.ToByteArray(), ReloadConfigsResponse.Parser.ParseFrom));
        using var channel = GrpcChannel.ForAddress(_cli);
        Assert.True((await channel.CreateCallInvoker().AsyncUnaryCall(method, null, new CallOptions(), new ReloadConfigsRequest())).Success);
        await Until(() => Names(tasks) == "A,R");
    }

    [Fact]
    public async Task At_most_ten_tasks_run_at_once()
    {
        Configure([.. Enumerable.Range(0, 12).Select(i => (Guid.NewGuid(), $"T{i}", true, Folder()))]);
        await Start((await _peers!).SilentLink);
        var system = _host!.Services.GetRequiredService<ActorSystem>();
        await Until(async () => await Running(system) == 10);
        await Task.Delay(2000);
        Assert.Equal(10, await Running(system));
    }

    [Fact]
    public async Task A_task_whose_folder_cannot_be_made_reports_a_task_error_to_the_cloud()
    {
        var task = Guid.NewGuid();
        var file = Path.Combine(Folder(), "file");
        File.WriteAllText(file, "");
        Configure((task, "M", true, Path.Combine(file, "folder")));
        await Start((await _peers!).Link);
        var log = Path.Combine(f.Store, "sync", "task-error.log");
        await Until(() => File.Exists(log) && File.ReadAllText(log).Contains(task.ToString()));
    }

    [Fact]
    public async Task A_removed_task_has_its_states_deleted()
    {
        var task = Guid.NewGuid();
        Configure((task, "S", true, Folder()));
        await Start((await _peers!).SilentLink);
        await Until(() => States(task) == 2);

        Configure();
        await f.Notify(ConfigChanged);
        await Until(() => States(task) == 0);
    }

    async Task<(string, string, BlobStoreService)> StartPeers()
    {
        var blobStore = await BlobStoreService.Start();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => blobStore.DisposeAsync().AsTask().Wait();
        return (await Link(f.CloudUrl), await Link($"http://127.0.0.1:{FreePort()}/"), blobStore);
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

    async Task<IConfigurationList> Start(string link)
    {
        var blobStore = (await _peers!).BlobStore.Uri;
        Directory.SetCurrentDirectory(_folder);
        _host = SyncProgram.CreateHostBuilder(new ApplicationOptions { IsConsoleApplication = true, FileScannerWaitTime = 30 })
            .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ShipClientUrl"] = link,
                ["BlobTransferGrpcUrl"] = blobStore,
                ["Kestrel:Endpoints:Grpc:Url"] = _cli,
                ["Kestrel:Endpoints:Grpc:Protocols"] = "Http2"
            }))
            .Build();
        await _host.MigrateDbContext();
        await _host.StartAsync();
        return _host.Services.GetRequiredService<IConfigurationList>();
    }

    /// <summary>
    /// The LorriNo.Sync configurations of stubs/Cloud's data file, which it reads at every request.
    /// </summary>
    void Configure(params (Guid Id, string Name, bool IsSource, string Location)[] tasks)
    {
        var file = Path.Combine(f.Root, "data.json");
        var data = JsonNode.Parse(File.ReadAllText(file))!;
        data["configurations"]!["LorriNo.Sync"] = new JsonObject(tasks.Select(t => KeyValuePair.Create(t.Id.ToString(),
            (JsonNode?)new JsonObject { ["name"] = t.Name, ["isSource"] = t.IsSource, ["location"] = t.Location })));
        File.WriteAllText(file, data.ToJsonString());
    }

    static string Folder() => Directory.CreateTempSubdirectory().FullName;

    static string Names(IConfigurationList tasks) => string.Join(",", tasks.GetConfigurations().Select(c => c.Name).Order());

    static async Task<int> Running(ActorSystem system)
    {
        var inbox = Inbox.Create(system);
        system.ActorSelection("/user/source-task-supervisor/*").Tell(new Identify(null), inbox.Receiver);
        var running = 0;
        try
        {
            for (; ; running++) await inbox.ReceiveAsync(TimeSpan.FromSeconds(1));
        }
        catch (TimeoutException)
        {
            return running;
        }
    }

    long States(Guid task)
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(_folder, "SyncContext.sqlite3")}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "select count(*) from SyncTask where TaskId = $task";
        command.Parameters.AddWithValue("$task", task.ToString().ToUpperInvariant());
        return (long)command.ExecuteScalar()!;
    }
}
