using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autofac;
using LanvoTec.IO.FileSystem.Samba;
using LanvoTec.Tests.ClientApi;
using LorriNo.Sync.Client.Services.ReportService;
using LorriNo.Sync.Tests.Client;
using Microsoft.Extensions.Logging.Abstractions;
using static LanvoTec.Tests.ClientApi.ClientApiFixture;

namespace LorriNo.Sync.Tests.Source;

/// <summary>
/// Source tasks of the Sync service (007) against stubs/Cloud's Sync server, which keeps each task
/// in sync/{taskId}.json of its store, 021 and 018; a new scan every 2 s.
/// </summary>
[Collection("ClientApi")]
public class SourceTests(ClientApiFixture f) : SyncServiceTests(f)
{
    readonly Guid _task = Guid.NewGuid();
    readonly string _source = Folder();

    [Fact]
    public async Task The_files_of_a_folder_become_a_revision_with_their_content_upstream()
    {
        Write("top.txt", "top");
        Write("a/b/deep.txt", "deep");
        Write("a/empty.txt", "");
        File.WriteAllBytes(Path.Combine(_source, "a/large.bin"), RandomNumberGenerator.GetBytes(20_000_000));
        await Run(new JsonObject { ["location"] = _source });

        await Until(() => Server()?["current"]?.GetValue<int>() == 1);
        var files = Server()!["files"]!.AsObject();
        Assert.Equal(["a/b/deep.txt", "a/empty.txt", "a/large.bin", "top.txt"], files.Select(p => p.Key));
        Assert.Equal(20_000_000, files["a/large.bin"]!["size"]!.GetValue<long>());
        var (_, verified, _) = await (await _peers!).BlobStore.Cli("utilities", "verify-blob", "-i", files["a/large.bin"]!["blobStoreFileId"]!.ToString());
        Assert.Contains("is valid", verified);
    }

    [Fact]
    public async Task Changes_make_a_revision_of_just_those_changes_and_an_unchanged_folder_none()
    {
        foreach (var name in new[] { "keep.txt", "change.txt", "old.txt", "gone.txt" })
            Write(name, name);
        await Run(new JsonObject { ["location"] = _source });
        await Until(() => Server()?["current"]?.GetValue<int>() == 1);

        Write("change.txt", "changed content");
        Write("new.txt", "new");
        File.Move(Path.Combine(_source, "old.txt"), Path.Combine(_source, "renamed.txt"));
        File.Delete(Path.Combine(_source, "gone.txt"));
        await Until(() => Server()?["current"]?.GetValue<int>() == 2);
        Assert.Equal(["Changed change.txt", "Created new.txt", "Created renamed.txt", "Deleted gone.txt", "Deleted old.txt"],
            Server()!["revisions"]![1]!["diffs"]!.AsArray().Select(d => $"{d!["changeType"]} {d["name"]}").Order());

        await Task.Delay(8000);
        Assert.Equal(2, Server()!["revisions"]!.AsArray().Count);
    }

    [Fact]
    public async Task A_revision_held_for_a_malware_scan_is_committed_when_the_server_says_clean()
    {
        Write("scan.txt", "scan");
        await Run(new JsonObject { ["location"] = _source, ["fileScanningOptions"] = 2 });
        await Until(() => Server()?["revisions"]?[0]?["status"]?.ToString() == "Scanning" && RemoteState() == "0 1");

        using var http = new HttpClient();
        (await http.PostAsync($"{F.CloudUrl}sync/{_task}/1/clean", null)).EnsureSuccessStatusCode();
        await Until(() => RemoteState() == "1 0");
        Assert.Equal(1, Server()!["current"]!.GetValue<int>());
    }

    [Fact]
    public async Task A_folder_on_an_smb_share_becomes_a_revision()
    {
        var path = "sync-" + _task.ToString("N");
        var share = new NetworkConfiguration { ServerAddress = "127.0.0.1", ShareName = "gateway", SpecifyCredentials = true, Username = "gateway", Password = "gateway-smb" };
        await using (var smb = new Smb2FileSystemHelper(share, NullLogger.Instance))
        {
            await smb.CreateFolder(path + "/sub", default);
            foreach (var name in new[] { "a.txt", "sub/b.txt" })
                await using (var stream = await smb.WriteToFile($"{path}/{name}", default))
                    await stream.WriteAsync("smb"u8.ToArray());
        }

        var location = JsonSerializer.SerializeToNode(share, JsonSerializerOptions.Web)!.AsObject();
        location["path"] = path;
        await Run(new JsonObject { ["locationWindowsShare"] = location });
        await Until(() => Server()?["current"]?.GetValue<int>() == 1);
        Assert.Equal(["a.txt", "sub/b.txt"], Server()!["files"]!.AsObject().Select(p => p.Key));
    }

    [Fact]
    public async Task A_file_that_cannot_be_read_is_reported_as_a_file_error()
    {
        Write("ok.txt", "ok");
        Write("locked.txt", "locked");
        using var locked = new FileStream(Path.Combine(_source, "locked.txt"), FileMode.Open, FileAccess.Read, FileShare.None);
        await Run(new JsonObject { ["location"] = _source });

        var log = Path.Combine(F.Store, "sync", "source-file-errors.log");
        await Until(() => File.Exists(log) && File.ReadLines(log).Any(l => l.Contains(_task.ToString()) && l.Contains("locked.txt")));
        await Until(() => Server()?["current"]?.GetValue<int>() == 1);
        Assert.Equal(["ok.txt"], Server()!["files"]!.AsObject().Select(p => p.Key));
    }

    [Fact]
    public async Task A_file_error_whose_report_was_pending_at_a_stop_is_reported_at_the_next_start()
    {
        Write("locked.txt", "locked");
        using var locked = new FileStream(Path.Combine(_source, "locked.txt"), FileMode.Open, FileAccess.Read, FileShare.None);
        var pending = new TaskCompletionSource();
        await Run(new JsonObject { ["location"] = _source },
            b => b.RegisterDecorator<IReportService>((_, _, inner) => new PendingFileErrors(inner, pending)));
        await pending.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await Host.StopAsync();
        Host.Dispose();

        await Start((await _peers!).Link, 2);
        var log = Path.Combine(F.Store, "sync", "source-file-errors.log");
        await Until(() => File.Exists(log) && File.ReadLines(log).Any(l => l.Contains(_task.ToString()) && l.Contains("locked.txt")));
    }

    /// <summary>
    /// A Sync server that never answers the file errors, as one that is down while the retries go on.
    /// </summary>
    sealed class PendingFileErrors(IReportService inner, TaskCompletionSource pending) : IReportService
    {
        public Task<ReportDownloadCompleteResult> ReportDownloadComplete(Guid taskId, long revisionNo, IEnumerable<FileEntryException> exceptions) =>
            inner.ReportDownloadComplete(taskId, revisionNo, exceptions);

        public async Task<ReportTaskErrorResult> ReportFileErrors(IEnumerable<ErrorFileDto> taskErrorsDto, bool isSource, CancellationToken cancellationToken)
        {
            pending.TrySetResult();
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return new ReportTaskErrorResult(false);
        }

        public Task<ReportTaskErrorResult> ReportTaskError(TaskErrorDto taskError, bool isSource, CancellationToken cancellationToken) =>
            inner.ReportTaskError(taskError, isSource, cancellationToken);
    }

    void Write(string name, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_source, name))!);
        File.WriteAllText(Path.Combine(_source, name), text);
    }

    async Task Run(JsonObject task, Action<ContainerBuilder>? container = null)
    {
        task["name"] = "S";
        task["isSource"] = true;
        ConfigureTasks((_task, task));
        await Start((await _peers!).Link, 2, container);
    }

    /// <summary>
    /// The task as the Sync server keeps it; null while it has none or is writing it.
    /// </summary>
    JsonNode? Server()
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(F.Store, "sync", $"{_task}.json")));
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The revision the service has committed for the task, and whether it waits for a malware scan.
    /// </summary>
    string RemoteState() =>
        $"{Scalar("select CurrentRevision || ' ' || IsScanningForMalware from SyncTask where TaskId = $task and RevisionStateType = 'RemoteState'", _task)}";
}
