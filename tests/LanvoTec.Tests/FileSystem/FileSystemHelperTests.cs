using System.Diagnostics;
using System.Text;
using LanvoTec.IO.FileSystem;
using LanvoTec.IO.FileSystem.Local;
using LanvoTec.IO.FileSystem.Samba;
using Microsoft.Extensions.Logging.Abstractions;
using SMBLibrary;
using static LanvoTec.Tests.ClientApi.ClientApiFixture;

namespace LanvoTec.Tests.FileSystem;

// The SMB tests need the loopback share that .ci/samba-setup.sh starts.
public class FileSystemHelperTests
{
    static Smb2FileSystemHelper Smb() => new(new NetworkConfiguration
    {
        ServerAddress = "127.0.0.1",
        ShareName = "gateway",
        SpecifyCredentials = true,
        Username = "gateway",
        Password = "gateway-smb"
    }, NullLogger.Instance);

    static async Task CreateWriteListReadTimeDelete(IFileSystemHelper helper, string root)
    {
        var ct = CancellationToken.None;
        var folder = Path.Combine(root, "t" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(folder, "sub", "a.txt");
        var time = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);

        await helper.CreateFolder(Path.Combine(folder, "sub"), ct);
        Assert.Contains(Path.GetFileName(folder), await helper.EnumerateDirectories(root, ct));
        await using (var stream = await helper.WriteToFile(file, ct))
            await stream.WriteAsync(Encoding.UTF8.GetBytes("hello"));
        await helper.SetLastWriteTimeUtc(file, time, ct);

        Assert.True(await helper.FileExists(file, ct));
        Assert.Equal(time, await helper.GetLastWriteTimeUtc(file, ct));
        var listed = Assert.Single(await helper.EnumerateFiles(Path.Combine(folder, "sub"), ct));
        Assert.Equal(("a.txt", 5L, time), (listed.Name, listed.Length, listed.LastWriteTimeUtc));
        await using (var stream = await helper.ReadFromFile(file, FileAccess.Read, FileShare.Read, ct))
            Assert.Equal("hello", await new StreamReader(stream).ReadToEndAsync());

        await helper.DeleteFolder(folder, true, ct);
        Assert.False(await helper.DirectoryExists(folder, ct));
    }

    [Fact]
    public async Task Local_helper_creates_writes_lists_reads_times_and_deletes()
    {
        await using var helper = new FileSystemHelper();
        await CreateWriteListReadTimeDelete(helper, Path.GetTempPath());
    }

    [Fact]
    public async Task Smb_helper_creates_writes_lists_reads_times_and_deletes()
    {
        await using var helper = Smb();
        await CreateWriteListReadTimeDelete(helper, "");
    }

    [Fact]
    public async Task Disposing_an_smb_helper_whose_session_the_server_ends_throws_nothing_and_leaves_no_connection()
    {
        var before = Ss("dport = :445");
        var helper = Smb();
        await helper.FileExists("missing.txt", CancellationToken.None);
        var port = Ss("dport = :445").Except(before).Single(l => l.Contains($"pid={Environment.ProcessId},")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[3].Split(':')[1];
        var server = Ss($"sport = :445 and dport = :{port}").Single();
        var smbd = server.Split("pid=")[1].Split(',')[0];

        // The server stops while the helper ends its session, and is gone before it answers.
        Process.Start("kill", ["-STOP", smbd]).WaitForExit();
        var dispose = Task.Run(async () => await helper.DisposeAsync());
        await Until(() => Ss($"sport = :445 and dport = :{port}").Any(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1] != "0"));
        Process.Start("kill", ["-KILL", smbd]).WaitForExit();

        await dispose;
        Assert.DoesNotContain(Ss("dport = :445"), l => l.Contains($":{port} "));
    }

    // The TCP connections that ss lists for the filter, one line each: state, receive queue, send queue, local, peer, process.
    static string[] Ss(string filter)
    {
        var ss = Process.Start(new ProcessStartInfo("ss", ["-tanpH", filter]) { RedirectStandardOutput = true })!;
        var lines = ss.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        ss.WaitForExit();
        return lines;
    }

    [Fact]
    public async Task Smb_helper_reports_a_missing_file_with_the_server_status()
    {
        await using var helper = Smb();
        var e = await Assert.ThrowsAsync<Samba2Exception>(() => helper.ReadFromFile("missing.txt", FileAccess.Read, FileShare.Read, CancellationToken.None));
        Assert.Equal(NTStatus.STATUS_OBJECT_NAME_NOT_FOUND, e.Status);
    }
}
