using System.Text;
using LanvoTec.IO.FileSystem;
using LanvoTec.IO.FileSystem.Local;
using LanvoTec.IO.FileSystem.Samba;
using Microsoft.Extensions.Logging.Abstractions;
using SMBLibrary;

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
    public async Task Smb_helper_reports_a_missing_file_with_the_server_status()
    {
        await using var helper = Smb();
        var e = await Assert.ThrowsAsync<Samba2Exception>(() => helper.ReadFromFile("missing.txt", FileAccess.Read, FileShare.Read, CancellationToken.None));
        Assert.Equal(NTStatus.STATUS_OBJECT_NAME_NOT_FOUND, e.Status);
    }
}
