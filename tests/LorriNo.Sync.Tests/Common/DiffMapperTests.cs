using System.Text.Json;
using LorriNo.DirectoryState.Common;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Common.Domain;
using LorriNo.Sync.Rest.v2;
using LorriNo.Sync.Synchronizer.Mapping;

namespace LorriNo.Sync.Tests.Common;

public class DiffMapperTests
{
    private static string Describe(IStateDiff d) =>
        $"{d.ChangeType} {d.Path.FullPath} {d.Path.IsFolder} {d.FileInfo?.Size} {d.FileInfo?.BlobStoreFileId} {d.FileInfo?.LastModificationTimeUtc:O}";

    [Fact]
    public void State_diffs_go_to_the_server_form_and_back()
    {
        var id = Guid.NewGuid();
        var after = new EditableDirectoryState();
        after.AddOrUpdateFolder("a").AddOrUpdateFolder("b").AddOrUpdateFile(new DefaultFileState("c.txt")
            { Size = 3, BlobStoreFileId = id, LastModificationTimeUtc = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc) });
        after.AddOrUpdateFile(new DefaultFileState("top.txt") { Size = 1 });
        var diffs = new EditableDirectoryState().Diff(after).ToList();

        var server = DiffMapper.ToDiffs(diffs);

        var file = server.Single(d => d.Name == "c.txt");
        Assert.Equal(["a", "b"], file.ParentPath);
        Assert.Equal((id, 3), (file.FileInfo!.BlobStoreFileId, file.FileInfo.Size));
        Assert.Null(server.Single(d => d.Name == "b").FileInfo);
        // Stored as JSON in between, as the transfer diff is.
        var back = DiffMapper.ToStateDiffs(JsonSerializer.Deserialize<Diff[]>(JsonSerializer.Serialize(server))!);
        Assert.Equal(diffs.Select(Describe), back.Select(Describe));
    }
}
