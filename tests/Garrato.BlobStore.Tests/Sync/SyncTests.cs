using System.Globalization;
using System.Text.RegularExpressions;
using Garrato.BlobStore.Tests.Service;

namespace Garrato.BlobStore.Tests.Sync;

[Collection("Upstream")]
public class SyncTests(Upstream upstream)
{
    private static int ChunksTransferred(string stdout) =>
        int.Parse(Regex.Match(stdout, @"ChunksTransferred: (\e\[[\d;]*m)?([\d,]+)").Groups[2].Value, NumberStyles.AllowThousands);

    [Fact]
    public async Task A_push_sends_only_the_chunks_the_upstream_lacks()
    {
        await using var service = await BlobStoreService.Start(upstream.Link);
        var data = CoreTests.RandomBytes(300_000, 20);
        var id = await service.Store(data);
        var longer = await service.Store([.. data, .. CoreTests.RandomBytes(100_000, 21)]);

        var first = await service.Cli("sync", "push", "-i", id.ToString());
        Assert.Equal(0, first.ExitCode);
        var all = ChunksTransferred(first.StdOut);
        Assert.True(all > 10);
        Assert.Equal(0, ChunksTransferred((await service.Cli("sync", "push", "-i", id.ToString())).StdOut));
        Assert.InRange(ChunksTransferred((await service.Cli("sync", "push", "-i", longer.ToString())).StdOut), 1, all / 2);
    }

    [Fact]
    public async Task A_pushed_blob_pulled_into_an_empty_store_fetches_the_same_bytes_and_an_unknown_one_is_not_found()
    {
        var data = CoreTests.RandomBytes(200_000, 22);
        await using var first = await BlobStoreService.Start(upstream.Link);
        var id = await first.Store(data);
        Assert.Equal(0, (await first.Cli("sync", "push", "-i", id.ToString())).ExitCode);
        await using var second = await BlobStoreService.Start(upstream.Link);

        Assert.Equal(0, (await second.Cli("sync", "pull", "-i", id.ToString())).ExitCode);
        Assert.Equal(data, await second.Fetch(id));
        var unknown = await second.Cli("sync", "pull", "-i", Guid.NewGuid().ToString());
        Assert.NotEqual(0, unknown.ExitCode);
        Assert.Contains("Blob was not found", unknown.StdOut);
    }

    [Fact]
    public async Task Verify_blob_finds_a_pushed_blob_whole_and_reports_one_the_upstream_lacks()
    {
        await using var service = await BlobStoreService.Start(upstream.Link);
        var pushed = await service.Store(CoreTests.RandomBytes(100_000, 23));
        Assert.Equal(0, (await service.Cli("sync", "push", "-i", pushed.ToString())).ExitCode);
        var local = await service.Store(CoreTests.RandomBytes(100_000, 24));

        Assert.Contains("is valid", (await service.Cli("utilities", "verify-blob", "-i", pushed.ToString())).StdOut);
        var lacking = await service.Cli("utilities", "verify-blob", "-i", local.ToString());
        Assert.NotEqual(0, lacking.ExitCode);
        Assert.Contains("Blob was not found", lacking.StdOut);
    }
}
