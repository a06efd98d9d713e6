using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using LanvoTec.IO.FileSystem.Samba;
using Microsoft.Extensions.Logging.Abstractions;
using static LorriNo.Move.Tests.Service.MoveServiceFixture;
using static LorriNo.Move.Tests.Transfer.TransferFixture;

namespace LorriNo.Move.Tests.Transfer;

/// <summary>
/// The transfer jobs of the Move service against the Move server of stubs/Cloud, through 018.
/// </summary>
[Collection("Transfer")]
public class TransferTests(TransferFixture f)
{
    static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public async Task Dropped_files_arrive_byte_for_byte_and_the_source_files_are_moved_to_the_backup()
    {
        var files = new Dictionary<string, byte[]>
        {
            ["a.txt"] = Text("a"), ["same1.txt"] = Text("same"), ["same2.txt"] = Text("same"),
            [Path.Combine("sub", "c.txt")] = Text("c"), ["big.bin"] = RandomNumberGenerator.GetBytes(30_000_000)
        };

        f.Drop(f.Folder("out"), files);

        await Until(() => Task.FromResult(Holds(f.Folder("in"), files)), 60);
        Assert.True(Holds(f.Folder("backup"), files));
        Assert.Empty(Directory.GetFiles(f.Folder("out"), "*", SearchOption.AllDirectories));
        await Until(() => Task.FromResult(f.Package(In, "PlacedInFolder") != null));
    }

    [Fact]
    public async Task A_file_on_the_malware_list_is_quarantined_and_its_package_cancelled()
    {
        f.Drop(f.Folder("scan"), new() { ["bad.txt"] = Text(Malware), ["good.txt"] = Text("good") });

        // The cancellation reaches the server once the rest of the package is in the cancelled folder.
        static bool Quarantined(JsonNode p) => p["quarantined"] is JsonArray { Count: 1 } && (string?)p["state"] == "Cancelled";
        await Until(() => Task.FromResult(f.Packages().Any(Quarantined)));
        var id = (string)f.Packages().Single(Quarantined)["guid"]!;
        Assert.Equal(Malware, File.ReadAllText(Path.Combine(f.Work, "LorriNo.Move.Folder", "quarantine", id, "bad.txt")));
        Assert.True(File.Exists(Path.Combine(f.Work, "LorriNo.Move.Cancelled", "Scan", id, "good.txt")));
        Assert.False(File.Exists(Path.Combine(f.Folder("in"), "bad.txt")));
    }

    [Fact]
    public async Task Transfers_cancel_on_a_package_held_at_the_server_moves_its_files_to_the_cancelled_folder()
    {
        f.Drop(f.Folder("scan"), new() { ["held.txt"] = Text("held") });
        await Until(() => Task.FromResult(f.Package(Scan, "TransmissionCompleted") != null));
        var id = (string)f.Package(Scan, "TransmissionCompleted")!["guid"]!;

        var (exitCode, output, _) = await f.Cli("transfers", "cancel", id);

        Assert.Equal(0, exitCode);
        Assert.Contains("Cancelled upload", output);
        Assert.Equal("held", File.ReadAllText(Path.Combine(f.Work, "LorriNo.Move.Cancelled", "Scan", id, "held.txt")));
        Assert.Equal("Cancelled", (string?)f.Packages().Single(p => (string?)p["guid"] == id)["state"]);
    }

    [Fact]
    public async Task A_destination_that_cannot_be_written_reports_the_file_to_the_server_and_errors_list()
    {
        f.Drop(f.Folder("err"), new() { ["unwritable.txt"] = Text("x") });

        await Until(async () => (await f.Cli("errors", "list")).StdOut.Contains("unwritable.txt"), 60);
        await Until(() => Task.FromResult(File.Exists(Path.Combine(f.Folder("store"), "move", "destinationfileerrors.log"))), 60);
        Assert.Contains("unwritable.txt", File.ReadAllText(Path.Combine(f.Folder("store"), "move", "destinationfileerrors.log")));
        Assert.Contains((string)f.Package(Blocked)!["guid"]!, (await f.Cli("packages", "list", "--state", "finished")).StdOut);

        // The package is unpacked again every second; each attempt deletes the files it decompressed.
        await Task.Delay(TimeSpan.FromSeconds(5));
        Assert.True(Directory.GetFiles(Path.Combine(f.Work, "LorriNo.Move.Folder", $"Unpackaging_{Blocked}"), "*.garrato").Length < 3);
    }

    [Fact]
    public async Task A_config_change_topic_reloads_the_configurations()
    {
        f.SetConfig(Guid.NewGuid(), Config("Added", true, f.Folder("added")));

        await f.Notify("LorriNo.Move.ConfigChanged");

        await Until(() => Task.FromResult(Directory.Exists(f.Folder("added"))), 10);
    }

    [Fact]
    public async Task Files_dropped_on_the_smb_share_arrive()
    {
        var files = new Dictionary<string, byte[]> { ["s1.txt"] = Text("share"), ["s2.bin"] = RandomNumberGenerator.GetBytes(3_000_000) };
        await using (var smb = new Smb2FileSystemHelper(Smb, NullLogger.Instance))
        {
            await smb.CreateFolder(f.ShareFolder, default);
            foreach (var (name, content) in files)
            {
                await using var stream = await smb.WriteToFile(Path.Combine(f.ShareFolder, name), default);
                await stream.WriteAsync(content);
            }
        }

        await Until(() => Task.FromResult(Holds(f.Folder("in"), files)), 90);
    }

    [Fact]
    public async Task A_name_that_exists_at_the_destination_gets_the_time_put_before_it()
    {
        Drop(f.Folder("in"), "taken.txt", "old");

        f.Drop(f.Folder("out"), new() { ["taken.txt"] = Text("new") });

        await Until(() => Task.FromResult(Directory.GetFiles(f.Folder("in"), "*taken.txt").Length == 2), 60);
        Assert.Equal("old", File.ReadAllText(Path.Combine(f.Folder("in"), "taken.txt")));
        Assert.Matches(@"^\d{4}-\d\d-\d\d_\d\d\.\d\d\.\d\d\.\d\dtaken\.txt$", Directory.GetFiles(f.Folder("in"), "*taken.txt").Select(Path.GetFileName).Single(n => n != "taken.txt"));
    }

    [Fact]
    public async Task A_download_resumes_from_the_bytes_already_stored()
    {
        var (delivery, package, files, folder) = await Held();

        await Stored(delivery, folder, package[..100_001]);

        await Until(() => Task.FromResult(Holds(folder, files)), 60);
        Assert.Contains($"Download of {delivery} from offset 100001 of {package.Length}", f.CloudOutput);
        Assert.DoesNotContain($"Refused package {delivery}", f.CloudOutput);
    }

    [Fact]
    public async Task The_md5_check_refuses_a_corrupted_download_which_is_then_fetched_again()
    {
        var (delivery, _, files, folder) = await Held();

        await Stored(delivery, folder, RandomNumberGenerator.GetBytes(100_001));

        await Until(() => Task.FromResult(Holds(folder, files)), 60);
        Assert.Contains($"Refused package {delivery}: its MD5 does not match", f.CloudOutput);
    }

    static void Drop(string folder, string name, string text)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name), text);
    }

    /// <summary>
    /// A package uploaded for a destination the service does not know yet: its delivery id, the
    /// package's bytes, the files and the destination folder.
    /// </summary>
    async Task<(Guid, byte[], Dictionary<string, byte[]>, string)> Held()
    {
        Guid source = Guid.NewGuid(), destination = Guid.NewGuid();
        var files = new Dictionary<string, byte[]> { ["r.bin"] = RandomNumberGenerator.GetBytes(1_000_000) };
        f.SetConfig(source, Config("Held", true, f.Folder(source.ToString())), destination);
        await f.Notify("LorriNo.Move.ConfigChanged");
        await Until(() => Task.FromResult(Directory.Exists(f.Folder(source.ToString()))));
        f.Drop(f.Folder(source.ToString()), files);
        await Until(() => Task.FromResult(f.Package(destination) != null));

        var delivery = f.Package(destination)!;
        var package = File.ReadAllBytes(Path.Combine(f.Folder("store"), "move", $"{delivery["uploadId"]}.package"));
        return (Guid.Parse((string)delivery["guid"]!), package, files, f.Folder(destination.ToString()));
    }

    /// <summary>
    /// Puts bytes where the service keeps a download in progress, then adds the destination.
    /// </summary>
    async Task Stored(Guid delivery, string folder, byte[] bytes)
    {
        File.WriteAllBytes(Path.Combine(f.Work, "LorriNo.Move.Folder", "tmp", delivery.ToString()), bytes);
        f.SetConfig(Guid.Parse(Path.GetFileName(folder)), Config("Late", false, folder));
        await f.Notify("LorriNo.Move.ConfigChanged");
    }
}
