using LanvoTec.IO.FileSystem.Local;
using LorriNo.Move.Client.Infrastructure.Utils;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Models.Enums;

namespace LorriNo.Move.Tests.Service;

public class FileUtilsTests
{
    [Fact]
    public async Task A_name_that_exists_gets_the_date_after_it_and_a_free_name_stays()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.txt");

        Assert.Equal(path, await FileUtils.AddDateTimeToNameIfExists(new FileSystemHelper(), path, default));
        File.WriteAllText(path, "");
        Assert.Matches(@"^a_\d{4}-\d\d-\d\d_\d\d\.\d\d\.\d\d\.\d\d\.txt$", Path.GetFileName(await FileUtils.AddDateTimeToNameIfExists(new FileSystemHelper(), path, default)));
    }

    [Fact]
    public void The_base_path_is_the_local_location_or_the_path_on_the_share()
    {
        var local = new MoveConfig { Location = "/data/out", BackupLocation = new BackupLocation { Location = "/data/backup" } };
        var share = new MoveConfig
        {
            WindowsShareLocation = new WindowsShareLocation { Path = "in" },
            BackupLocation = new BackupLocation { Type = LocationType.WindowsShare, WindowsShareLocation = new WindowsShareLocation { Path = "backup" } }
        };

        Assert.Equal(("/data/out", "/data/backup"), (FileUtils.GetBasePath(local), FileUtils.GetBackupBasePath(local)));
        Assert.Equal(("in", "backup"), (FileUtils.GetBasePath(share), FileUtils.GetBackupBasePath(share)));
    }

    [Fact]
    public void A_file_is_named_by_its_path_below_the_base_path_whatever_the_separator()
    {
        Assert.Equal("a.txt", FileUtils.CombineFilePath("/", "a.txt"));
        Assert.Equal(Path.Combine("sub", "in", "a.txt"), FileUtils.CombineFilePath("sub\\in/", "a.txt"));
    }
}
