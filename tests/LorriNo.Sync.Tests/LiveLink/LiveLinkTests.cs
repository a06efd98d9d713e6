using System.Text.Json;
using System.Text.Json.Nodes;
using Akka.Actor;
using LanvoTec.Tests.ClientApi;
using LorriNo.Sync.Tests.Client;
using Microsoft.Extensions.DependencyInjection;
using static LanvoTec.Tests.ClientApi.ClientApiFixture;

namespace LorriNo.Sync.Tests.LiveLink;

/// <summary>
/// Topics that stubs/Cloud sends through its LiveLink hub, relayed by 018 to the Sync service (007).
/// </summary>
[Collection("ClientApi")]
public class LiveLinkTests(ClientApiFixture f) : SyncServiceTests(f)
{
    readonly Guid _task = Guid.NewGuid();

    [Fact]
    public async Task Topic_LorriNo_Sync_starts_a_run_of_the_destination_task_it_names()
    {
        Configure((_task, "D", false, Folder()));
        await Start((await _peers!).Link);
        var system = Host.Services.GetRequiredService<ActorSystem>();
        // Each run of a destination task says at debug level that it starts.
        system.EventStream.SetLogLevel(Akka.Event.LogLevel.DebugLevel);
        var runs = Inbox.Create(system);
        system.EventStream.Subscribe(runs.Receiver, typeof(Akka.Event.Debug));
        await Until(async () => (await Children(system, "destination")).Count == 0);

        var sent = DateTime.UtcNow;
        await F.Notify(new { topic = "LorriNo.Sync", message = _task.ToString(), serviceNames = new[] { "LorriNo.Sync.Client" } });
        var started = false;
        while (!started && DateTime.UtcNow < sent.AddSeconds(10))
            started = await runs.ReceiveAsync(TimeSpan.FromSeconds(10)) is Akka.Event.Debug e && e.Timestamp >= sent
                && $"{e.Message}".Contains($"Starting DestinationTask for configuration {_task}");
        Assert.True(started);
    }

    [Fact]
    public async Task A_carrier_the_transfer_rules_forbid_pauses_the_task_and_cancels_its_upload_and_an_allowed_one_resumes_it()
    {
        Guid allowed = Guid.NewGuid(), other = Guid.NewGuid();
        var source = Folder();
        File.WriteAllText(Path.Combine(source, "a.txt"), "a");
        ConfigureTasks((_task, new JsonObject
        {
            ["name"] = "S", ["isSource"] = true, ["location"] = source,
            ["transferRules"] = new JsonObject { ["enableProviders"] = true, ["providers"] = new JsonArray(allowed.ToString()) }
        }));
        // The first push is held until its upload is cancelled.
        var pushes = 0;
        await Start((await _peers!).Link, 2, Hold(transfer => transfer == "Push" && Interlocked.Increment(ref pushes) == 1));
        var system = Host.Services.GetRequiredService<ActorSystem>();
        await Until(() => Volatile.Read(ref pushes) == 1);

        await Carrier(other, allowed, other);
        await Until(async () => (await Children(system, "source")).Count == 0);
        await Carrier(allowed, allowed, other);
        await Until(() => RemoteState() == "1 0");
    }

    [Fact]
    public async Task An_infected_revision_is_dropped_and_never_committed()
    {
        var source = Folder();
        File.WriteAllText(Path.Combine(source, "eicar.txt"), "infected");
        ConfigureTasks((_task, new JsonObject { ["name"] = "S", ["isSource"] = true, ["location"] = source, ["fileScanningOptions"] = 2 }));
        await Start((await _peers!).Link, 2);
        await Until(() => RemoteState() == "0 1");

        using var http = new HttpClient();
        (await http.PostAsync($"{F.CloudUrl}sync/{_task}/1/infected", null)).EnsureSuccessStatusCode();
        await Until(() => RemoteState() == "0 0");
        Assert.Equal(0L, Scalar("select count(*) from TransferDiffs d join SyncTask t on t.Id = d.TaskId where t.TaskId = $task", _task));
        Assert.True(File.Exists(Path.Combine(source, "eicar.txt")));
    }

    Task Carrier(Guid provider, params Guid[] configured) => F.Notify(new
    {
        topic = "CarrierChanged",
        message = JsonSerializer.Serialize(new { providerId = provider, providerName = "P", configuredProviders = configured })
    });

    static async Task<List<ActorPath>> Children(ActorSystem system, string side)
    {
        var inbox = Inbox.Create(system);
        system.ActorSelection($"/user/{side}-task-supervisor/*").Tell(new Identify(null), inbox.Receiver);
        var children = new List<ActorPath>();
        try
        {
            for (; ; )
                if (((ActorIdentity)await inbox.ReceiveAsync(TimeSpan.FromSeconds(1))).Subject is { } child)
                    children.Add(child.Path);
        }
        catch (TimeoutException)
        {
            return children;
        }
    }

    string RemoteState() =>
        $"{Scalar("select CurrentRevision || ' ' || IsScanningForMalware from SyncTask where TaskId = $task and RevisionStateType = 'RemoteState'", _task)}";
}
