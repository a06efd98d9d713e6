using System.Security.Cryptography;
using Garrato.BlobStore.Tests.Service;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using LanvoTec.Tests.ClientApi;
using LorriNo.Sync.Client.Grpc;
using LorriNo.Sync.Client.Stores.Settings;
using LorriNo.Sync.Client.Stores.SettingsStore;
using LorriNo.Sync.Tests.Client;
using Microsoft.Data.Sqlite;
using static LanvoTec.Tests.ClientApi.ClientApiFixture;

namespace LorriNo.Sync.Tests.Cleanup;

/// <summary>
/// The Sync service's data import and blob store cleanup, against the 021 of the other Sync tests.
/// </summary>
[Collection("ClientApi")]
public class CleanupTests(ClientApiFixture f) : SyncServiceTests(f)
{
    [Fact]
    public async Task A_file_dropped_into_DataImport_is_stored_in_the_blob_store_and_removed()
    {
        Configure();
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "DataImport")).FullName, "dropped");
        File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(54_321));
        await Start((await _peers!).SilentLink);
        await Until(() => !File.Exists(file));
        Assert.Contains("54,321", (await (await _peers!).BlobStore.Cli("utilities", "list-blobs", "-c", "100000")).StdOut);
    }

    [Fact]
    public async Task BlobstoreCleanupStart_streams_its_steps_and_frees_the_chunks_of_deleted_blobs()
    {
        Configure();
        var settings = new CustomSettingsStore();
        settings.Write(CustomSettingsKey.ChunkDeleteProcessorLastRun, DateTimeOffset.UtcNow.ToString());
        settings.Write(CustomSettingsKey.ChunkSafetyDelay, "00:00:00");
        settings.Write(CustomSettingsKey.CleanupLockDelay, "00:00:01");
        var blobStore = (await _peers!).BlobStore;
        await Start((await _peers!).SilentLink);
        var id = await blobStore.Store(RandomNumberGenerator.GetBytes(50_000));
        Assert.Equal(0, (await blobStore.Cli("delete", "-i", id.ToString())).ExitCode);
        Assert.NotEqual(0L, UnusedChunks(blobStore));

        var lines = await Cleanup("BlobstoreCleanupStart");
        Assert.Contains(lines, l => l.Message.StartsWith("Cleanup config"));
        Assert.True(lines[^1].Success);
        Assert.Equal(0L, UnusedChunks(blobStore));
        Assert.True((await Cleanup("BlobstoreCleanupRestart"))[^1].Success);
    }

    async Task<List<CleanupResponse>> Cleanup(string name)
    {
        var method = new Method<CleanupRequest, CleanupResponse>(MethodType.ServerStreaming, "cli.SyncClientCli", name,
            Marshallers.Create(m => m.ToByteArray(), CleanupRequest.Parser.ParseFrom),
            Marshallers.Create(m => m.ToByteArray(), CleanupResponse.Parser.ParseFrom));
        using var channel = GrpcChannel.ForAddress(_cli);
        using var call = channel.CreateCallInvoker().AsyncServerStreamingCall(method, null, new CallOptions(), new CleanupRequest());
        return await call.ResponseStream.ReadAllAsync().ToListAsync();
    }

    static long UnusedChunks(BlobStoreService blobStore)
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(blobStore.Root, "store", "ChunkStore.db")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "select count(*) from Blob where RefCount = 0 and DeleteTime is not null";
        return (long)command.ExecuteScalar()!;
    }
}
