using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Autofac;
using LanvoTec.Tests.ClientApi;
using LorriNo.Sync.Tests.Client;
using Microsoft.AspNetCore.SignalR.Client;
using static LanvoTec.Tests.ClientApi.ClientApiFixture;

namespace LorriNo.Sync.Tests.Destination;

/// <summary>
/// A source and a destination task of the Sync service (007), routed to each other by stubs/Cloud's
/// Sync server (sync.routes of its data file), with 021 and 018; a new scan every 2 s.
/// </summary>
[Collection("ClientApi")]
public class DestinationTests(ClientApiFixture f) : SyncServiceTests(f)
{
    readonly Guid _sourceTask = Guid.NewGuid(), _task = Guid.NewGuid();
    readonly string _source = Folder(), _destination = Folder();

    [Fact]
    public async Task The_destination_folder_becomes_equal_to_the_source_folder()
    {
        foreach (var name in new[] { "keep.txt", "change.txt", "old.txt", "gone.txt", "dir/a.txt", "olddir/b.txt" })
            Write(name, name);
        File.WriteAllBytes(Path.Combine(_source, "dir/large.bin"), RandomNumberGenerator.GetBytes(20_000_000));
        await Run();
        await Until(Equal);

        Write("change.txt", "changed content");
        Write("new/new.txt", "new");
        File.Move(Path.Combine(_source, "old.txt"), Path.Combine(_source, "renamed.txt"));
        Directory.Move(Path.Combine(_source, "olddir"), Path.Combine(_source, "newdir"));
        File.Delete(Path.Combine(_source, "gone.txt"));
        await Until(Equal);
    }

    [Fact]
    public async Task A_file_changed_in_the_destination_is_put_back_and_a_foreign_file_removed()
    {
        Write("a.txt", "a");
        await Run();
        await Until(Equal);

        File.WriteAllText(Path.Combine(_destination, "a.txt"), "changed by hand");
        File.WriteAllText(Path.Combine(_destination, "foreign.txt"), "foreign");
        await F.Notify(new { topic = "LorriNo.Sync", message = _task.ToString(), serviceNames = new[] { "LorriNo.Sync.Client" } });
        await Until(Equal);
    }

    [Fact]
    public async Task A_run_stopped_while_downloading_resumes_at_the_next_start()
    {
        for (var i = 0; i < 3; i++)
            Write($"f{i}.txt", $"file {i}");
        // The first blob is pulled; the later pulls are held until the run is stopped.
        var pulls = 0;
        await Run(container: Hold(transfer => transfer == "Pull" && Interlocked.Increment(ref pulls) > 1));
        await Until(() => $"{State()}" == "ResumeSync" &&
            Convert.ToInt32(Scalar("select count(*) from RemoteDiff where TaskId = $task and IsDownloaded", _task)) == 1);
        await Host.StopAsync();
        Host.Dispose();
        Assert.Equal("ResumeSync", $"{State()}");
        Assert.False(Equal());

        await Start((await _peers!).Link, 2);
        await Until(Equal);
    }

    [Fact]
    public async Task A_desktop_notification_reaches_the_client_api_when_the_configuration_asks()
    {
        var received = new List<string>();
        await using var desktop = new HubConnectionBuilder().WithUrl((await _peers!).Link + "/clientLink?clientName=Desktop").Build();
        desktop.On<string, string?>("NotifyClient", (topic, message) => { lock (received) received.Add($"{topic} {message}"); });
        await desktop.StartAsync();
        Write("a.txt", "a");
        Write("b.txt", "b");
        await Run(new JsonObject { ["sendDesktopNotification"] = true });

        await Until(() => { lock (received) return received.Any(r => r.StartsWith("DesktopNotification") && r.Contains("Sync task D has 2 files created")); });
    }

    [Fact]
    public async Task A_file_that_cannot_be_written_is_in_the_complete_report()
    {
        Write("locked.txt", "old");
        await Run();
        await Until(Equal);

        using var locked = new FileStream(Path.Combine(_destination, "locked.txt"), FileMode.Open, FileAccess.Read, FileShare.None);
        Write("locked.txt", "new content");
        Write("a.txt", "a");

        var log = Path.Combine(F.Store, "sync", "complete-report.log");
        await Until(() => File.Exists(log) && File.ReadLines(log).Any(l => l.Contains(_task.ToString()) && l.Contains("locked.txt")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(_destination, "a.txt")));
    }

    [Fact]
    public async Task A_destination_that_cannot_be_written_reports_a_task_error_and_is_retried()
    {
        Write("a.txt", "a");
        Directory.Delete(_destination);
        File.WriteAllText(_destination, "not a folder");
        await Run();

        var log = Path.Combine(F.Store, "sync", "task-error.log");
        await Until(() => File.Exists(log) && File.ReadLines(log).Any(l => l.Contains(_task.ToString())));
        File.Delete(_destination);
        Directory.CreateDirectory(_destination);
        await Until(() => Equal() && File.ReadLines(log).Any(l => l.Contains(_task.ToString()) && l.Contains("\"error\":false")));
    }

    void Write(string name, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_source, name))!);
        File.WriteAllText(Path.Combine(_source, name), text);
    }

    async Task Run(JsonObject? destination = null, Action<ContainerBuilder>? container = null)
    {
        destination ??= new JsonObject();
        (destination["name"], destination["isSource"], destination["location"]) = ("D", false, _destination);
        ConfigureTasks((_sourceTask, new JsonObject { ["name"] = "S", ["isSource"] = true, ["location"] = _source }), (_task, destination));
        var file = Path.Combine(F.Root, "data.json");
        var data = JsonNode.Parse(File.ReadAllText(file))!;
        data["sync"] = new JsonObject { ["routes"] = new JsonObject { [_sourceTask.ToString()] = new JsonArray(_task.ToString()) } };
        File.WriteAllText(file, data.ToJsonString());
        await Start((await _peers!).Link, 2, container);
    }

    static IEnumerable<string> Tree(string root) =>
        Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories).Order()
            .Select(p => Path.GetRelativePath(root, p) + (File.Exists(p) ? " " + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p))) : "/"));

    object? State() => Scalar("select DestinationState from SyncTask where TaskId = $task and RevisionStateType = 'DestinationState'", _task);

    bool Equal()
    {
        try
        {
            return Tree(_source).SequenceEqual(Tree(_destination));
        }
        catch (IOException)
        {
            return false;
        }
    }
}
