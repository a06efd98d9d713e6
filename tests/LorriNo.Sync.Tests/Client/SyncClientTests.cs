using Akka.Actor;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using LanvoTec.Tests.ClientApi;
using LorriNo.Sync.Client.Grpc;
using LorriNo.Sync.Client.Stores;
using Microsoft.Extensions.DependencyInjection;
using static LanvoTec.Tests.ClientApi.ClientApiFixture;

namespace LorriNo.Sync.Tests.Client;

[Collection("ClientApi")]
public class SyncClientTests(ClientApiFixture f) : SyncServiceTests(f)
{
    static readonly object ConfigChanged = new { topic = "LorriNo.Sync.ConfigChanged", message = "", serviceNames = new[] { "LorriNo.Sync.Client" } };

    [Fact]
    public async Task Configurations_of_the_cloud_become_tasks_and_follow_its_changes()
    {
        Guid source = Guid.NewGuid(), destination = Guid.NewGuid();
        Configure((source, "S", true, Folder()), (destination, "D", false, Folder()));
        var tasks = await Start((await _peers!).SilentLink);
        await Until(() => Names(tasks) == "D,S");
        Assert.True(File.Exists(Path.Combine(_folder, "SyncContext.sqlite3")));

        Configure((source, "S2", true, Folder()), (Guid.NewGuid(), "A", false, Folder()));
        await F.Notify(ConfigChanged);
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
        var system = Host.Services.GetRequiredService<ActorSystem>();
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
        var log = Path.Combine(F.Store, "sync", "task-error.log");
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
        await F.Notify(ConfigChanged);
        await Until(() => States(task) == 0);
    }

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

    long States(Guid task) => (long)Scalar("select count(*) from SyncTask where TaskId = $task", task)!;
}
