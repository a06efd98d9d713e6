using System.Text.RegularExpressions;
using Garrato.BlobStore.Cli;
using Grpc.Core;
using LorriNo.Move.Tests;

namespace Garrato.BlobStore.Tests.Service;

public class ServiceCommandTests
{
    private static int Removed(string stdout) => int.Parse(Regex.Match(stdout, @"Removed (\d+) chunks").Groups[1].Value);

    private static string Figure(string stdout, string name) => Regex.Match(stdout, name + @": ([\d,]+)").Groups[1].Value;

    [Fact]
    public async Task Stored_files_fetch_back_byte_for_byte_and_a_missing_id_fails()
    {
        await using var service = await BlobStoreService.Start();

        foreach (var data in new[] { [], CoreTests.RandomBytes(10_000, 5), CoreTests.RandomBytes(300_000, 6) })
        {
            Assert.Equal(data, await service.Fetch(await service.Store(data)));
        }

        // A fresh file's leaf chunks are all written; the same content stored again reuses them all.
        var file = Path.Combine(service.Root, "twice");
        await File.WriteAllBytesAsync(file, CoreTests.RandomBytes(300_000, 9));
        var fresh = (await service.Cli("store", file)).StdOut;
        var again = (await service.Cli("store", file)).StdOut;
        Assert.Equal((Figure(fresh, "TotalChunks"), "0"), (Figure(fresh, "StoredChunks"), Figure(fresh, "DuplicatedChunks")));
        Assert.Equal(("0", Figure(fresh, "TotalChunks")), (Figure(again, "StoredChunks"), Figure(again, "DuplicatedChunks")));

        var bracketed = Path.Combine(service.Root, "report[1].bin");
        await File.WriteAllBytesAsync(bracketed, CoreTests.RandomBytes(10_000, 10));
        Assert.Equal(0, (await service.Cli("store", bracketed)).ExitCode);

        var missing = await service.Cli("fetch", "-i", Guid.NewGuid().ToString(), "-o", Path.Combine(service.Root, "missing"));
        Assert.NotEqual(0, missing.ExitCode);
        Assert.Contains("NotFound", missing.StdOut);
    }

    [Fact]
    public async Task A_deleted_blob_is_gone_and_the_others_stay()
    {
        await using var service = await BlobStoreService.Start();
        var small = CoreTests.RandomBytes(10_000, 7);
        var smallId = await service.Store(small);
        var largeId = await service.Store(CoreTests.RandomBytes(300_000, 8));
        var emptyId = await service.Store([]);

        foreach (var id in new[] { largeId, emptyId, Guid.NewGuid() })
        {
            Assert.Equal(0, (await service.Cli("delete", "-i", id.ToString())).ExitCode);
        }

        Assert.NotEqual(0, (await service.Cli("fetch", "-i", largeId.ToString(), "-o", Path.Combine(service.Root, "gone"))).ExitCode);
        Assert.Equal(small, await service.Fetch(smallId));
        var blobs = (await service.Cli("utilities", "list-blobs")).StdOut;
        Assert.Contains("10,000", blobs);
        Assert.DoesNotContain("300,000", blobs);
    }

    [Fact]
    public async Task Utilities_list_blobs_and_chunks_tally_reuse_and_hash_a_hash()
    {
        await using var service = await BlobStoreService.Start();
        var large = CoreTests.RandomBytes(300_000, 9);
        var id = await service.Store(large);
        await service.Store([.. large, .. large]);
        await service.Store([]);

        Assert.Contains("600,000", (await service.Cli("utilities", "list-blobs")).StdOut);
        var csv = Path.Combine(service.Root, "chunks.csv");
        Assert.Equal(0, (await service.Cli("utilities", "list-chunks", "-i", id.ToString(), "-o", csv)).ExitCode);
        var levels = File.ReadLines(csv).Select(line => line.Split(',')[1]).ToList();
        Assert.Single(levels, "1");
        Assert.True(levels.Count(level => level == "0") > 1);

        var reuse = (await service.Cli("utilities", "reuse")).StdOut;
        Assert.Contains("Analyzed 3 blobs", reuse);
        Assert.True(double.Parse(Regex.Match(reuse, @"Deduplication ratio: ([\d.]+)x").Groups[1].Value) > 1);
        var hoh = await ProgramRunner.RunAsync("Garrato.BlobStore.Cli", "utilities", "hoh", "-h", Constants.ZeroSizeHash);
        Assert.Contains(HashingTools.CreateHashOfHash(Constants.ZeroSizeHash), hoh.StdOut);
    }

    [Fact]
    public async Task Maintenance_recounts_then_removes_dead_chunks_and_emptied_containers()
    {
        await using var service = await BlobStoreService.Start();
        var live = CoreTests.RandomBytes(300_000, 10);
        var liveId = await service.Store(live);
        var deadId = await service.Store(CoreTests.RandomBytes(300_000, 11));
        var emptyId = await service.Store([]);
        // Restarted, so the container written above is no longer the one being appended to.
        await service.Restart();
        await service.Cli("delete", "-i", deadId.ToString());

        Assert.Contains("Amount of topkeys: 2.", (await service.Cli("maintenance", "recalcrefcount")).StdOut);
        Assert.True(Removed((await service.Cli("maintenance", "removezerorefcount")).StdOut) > 0);
        Assert.Equal(live, await service.Fetch(liveId));

        await service.Cli("delete", "-i", liveId.ToString());
        await service.Cli("delete", "-i", emptyId.ToString());
        Assert.True(Removed((await service.Cli("maintenance", "removeonecontainerzerorefcount")).StdOut) > 0);
        Assert.Empty(service.Containers());
    }

    [Fact]
    public async Task The_cleanup_lock_counts_its_holders_and_refuses_maintenance_while_held()
    {
        await using var service = await BlobStoreService.Start();

        Assert.Contains("Successfully acquired", (await service.Cli("maintenance", "cleanuplockacquire")).StdOut);
        Assert.Contains("Successfully acquired", (await service.Cli("maintenance", "cleanuplockacquire")).StdOut);
        var refused = await service.Cli("maintenance", "removezerorefcount");
        Assert.NotEqual(0, refused.ExitCode);
        Assert.Contains("cleanup lock", refused.StdOut);

        Assert.Contains("Failed to release", (await service.Cli("maintenance", "cleanuplockrelease")).StdOut);
        Assert.Contains("Successfully released", (await service.Cli("maintenance", "cleanuplockrelease")).StdOut);
        Assert.Equal(0, (await service.Cli("maintenance", "removezerorefcount")).ExitCode);
    }

    [Fact]
    public async Task A_verifying_fetch_reports_a_local_copy_with_a_lost_container_as_not_whole()
    {
        await using var service = await BlobStoreService.Start();
        var id = await service.Store(CoreTests.RandomBytes(100_000, 12));
        foreach (var container in service.Containers())
        {
            File.Delete(container);
        }

        var client = ClientFactory.CreateClient(new Uri(service.Uri));
        Assert.False(await client.FetchBlob(id, Stream.Null, Guid.NewGuid(), verifyIfFoundLocally: true));
        await Assert.ThrowsAsync<RpcException>(() => client.FetchBlob(id, Stream.Null, Guid.NewGuid()));
    }
}
