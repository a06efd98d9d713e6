using System.Text;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Persistence.MongoDb;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDb;

namespace Garrato.BlobStore.Tests;

/// <summary>
/// The MongoDB persistence against the stand-in server, one for the process: the persistence keeps its
/// first client.
/// </summary>
public class MongoDbPersistenceTests
{
    private static readonly WireServer Server = new(0);
    private static readonly string Address = $"mongodb://127.0.0.1:{Server.Port}";
    private static readonly IMongoCollection<BsonDocument> Chunks =
        new MongoClient(Address).GetDatabase("BlobTransferDb").GetCollection<BsonDocument>("BlobTransferChunks");

    private readonly IBlobStorePersistence _persistence = new MongoDbBlobStorePersistence(
        new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["ConnectionStrings:BlobStorePersistence"] = Address }).Build(),
        NullLogger<MongoDbBlobStorePersistence>.Instance);

    private static int RefCount(string key) => Chunks.Find(new BsonDocument("_id", key)).First()["RefCount"].ToInt32();

    private static ByteChunk Chunk()
    {
        var data = Encoding.UTF8.GetBytes(Guid.NewGuid().ToString());
        return ByteChunk.Create(data, HashingTools.ComputeHashStr(data), 0);
    }

    [Fact]
    public async Task StoreChunks_counts_a_chunk_once_per_call_and_only_when_asked()
    {
        var chunk = Chunk();
        await _persistence.StoreChunks([chunk, chunk], true, false, CancellationToken.None);
        await _persistence.StoreChunks([chunk], false, false, CancellationToken.None);
        await _persistence.StoreChunkAsync("single", "data"u8.ToArray(), 4, true, CancellationToken.None);

        Assert.Equal(1, RefCount(chunk.ChunkInformation.HashOfHash));
        Assert.Equal(1, RefCount("single"));
    }

    [Fact]
    public async Task FetchChunk_returns_the_stored_data_and_throws_for_a_missing_hash()
    {
        var chunk = Chunk();
        await _persistence.StoreChunks([chunk], true, false, CancellationToken.None);

        using var fetched = await _persistence.FetchChunk(chunk.ChunkInformation.HashOfHash, CancellationToken.None);
        Assert.Equal(chunk.Data.Memory.ToArray(), fetched.Data.Memory.ToArray());
        var listed = await _persistence.FetchChunks([chunk.ChunkInformation.HashOfHash, "missing"]).ToListAsync();
        Assert.Equal(chunk.Data.Memory.ToArray(), Assert.Single(listed).Data.Memory.ToArray());
        await Assert.ThrowsAsync<ChunkNotFoundException>(() => _persistence.FetchChunk("missing", CancellationToken.None));
    }

    [Fact]
    public async Task A_top_key_keeps_its_first_hash_and_a_missing_one_is_not_found()
    {
        var id = Guid.NewGuid();
        await _persistence.StoreTopHashAsync(id, 1, "top", 42);
        await _persistence.StoreTopHashAsync(id, 2, "other", 1);

        var information = (await _persistence.GetBlobInformationAsync(id, CancellationToken.None)).AsT0;
        Assert.Equal(("top", (short)1, 42L), (information.Hash, information.Level, information.Length));
        var missing = Guid.NewGuid();
        await Assert.ThrowsAsync<TopKeyNotFoundException>(async () =>
            (await _persistence.GetBlobInformationAsync(missing, CancellationToken.None))
            .Match(blob => blob, _ => throw new TopKeyNotFoundException(missing)));
    }

    [Fact]
    public async Task Reference_counts_change_once_per_hash_and_per_maintenance_group()
    {
        var (first, second) = (Chunk(), Chunk());
        await _persistence.StoreChunks([first, second], true, false, CancellationToken.None);
        var (a, b) = (first.ChunkInformation.HashOfHash, second.ChunkInformation.HashOfHash);

        await _persistence.AdjustRefCountAsync(new[] { a, b, a }.ToAsyncEnumerable(), -1);
        await _persistence.IncrementMaintenanceChunksRefCountByAsync(new[] { new[] { b }, new[] { b } }.ToAsyncEnumerable(), 10, CancellationToken.None);

        Assert.Equal((0, 20), (RefCount(a), RefCount(b)));
    }

    [Fact]
    public async Task ChunkExists_yields_the_missing_hashes_and_chunk_information_the_lengths()
    {
        var chunk = Chunk();
        await _persistence.StoreChunks([chunk], true, false, CancellationToken.None);
        var key = chunk.ChunkInformation.HashOfHash;

        Assert.Equal(["missing"], await _persistence.ChunkExistsAsync([key, "missing"], false, CancellationToken.None).ToListAsync());
        Assert.Equal(new ChunkInfo(key, 36, 36), Assert.Single(await _persistence.GetChunkInformationAsync([key, "missing"])));
    }

    [Fact]
    public async Task ListBlobs_lists_the_stored_top_keys()
    {
        var id = Guid.NewGuid();
        await _persistence.StoreTopHashAsync(id, 3, "listed", 7);

        var blob = Assert.Single(await _persistence.ListBlobs(100).ToListAsync(), b => b.BlobId == id.ToString());
        Assert.Equal(("listed", 3, 7), (blob.BlobKey, blob.BlobLevel, blob.AssumedLength));
    }
}
