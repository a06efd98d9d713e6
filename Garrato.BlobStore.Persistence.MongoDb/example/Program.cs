// Stores chunks and a top key through MongoDbBlobStorePersistence on the MongoDB server named by the
// first argument (default mongodb://127.0.0.1:27017), reads them back, changes reference counts and
// lists the blobs.
using System.Text;
using Garrato.BlobStore;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Persistence.MongoDb;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MongoDB.Bson;
using MongoDB.Driver;

var address = args.Length > 0 ? args[0] : "mongodb://127.0.0.1:27017";
var builder = Host.CreateApplicationBuilder();
builder.Configuration["ConnectionStrings:BlobStorePersistence"] = address;
builder.Services.AddSingleton<IBlobStorePersistence, MongoDbBlobStorePersistence>();
using var host = builder.Build();
var persistence = host.Services.GetRequiredService<IBlobStorePersistence>();
var chunks = new MongoClient(address).GetDatabase(MongoUrl.Create(address).DatabaseName ?? "BlobTransferDb").GetCollection<BsonDocument>("BlobTransferChunks");
int RefCount(string key) => chunks.Find(new BsonDocument("_id", key)).First().GetValue("RefCount", 0).ToInt32();

ByteChunk Chunk(string text) => ByteChunk.Create(Encoding.UTF8.GetBytes(text), HashingTools.ComputeHashStr(Encoding.UTF8.GetBytes(text)), 0);
var first = Chunk("first chunk");
var second = Chunk("second chunk");
var firstKey = first.ChunkInformation.HashOfHash;
var secondKey = second.ChunkInformation.HashOfHash;

await persistence.StoreChunks([first, second, first], increaseRefCount: true, verify: false, CancellationToken.None);
await persistence.StoreChunks([first], increaseRefCount: false, verify: false, CancellationToken.None);
await persistence.StoreChunkAsync("third", "third chunk"u8.ToArray(), 11, increaseRefCount: true, CancellationToken.None);
Console.WriteLine($"stored: ref counts {RefCount(firstKey)}, {RefCount(secondKey)}, {RefCount("third")}");

using (var fetched = await persistence.FetchChunk(firstKey, CancellationToken.None))
{
    Console.WriteLine($"fetched {fetched.ChunkInformation.Hash}: {Encoding.UTF8.GetString(fetched.Data.Memory.Span)}");
}
await foreach (var chunk in persistence.FetchChunks([secondKey, "third", "missing"]))
{
    using (chunk) Console.WriteLine($"fetched {chunk.ChunkInformation.Hash}: {Encoding.UTF8.GetString(chunk.Data.Memory.Span)}");
}

var blobStoreId = Guid.NewGuid();
await persistence.StoreTopHashAsync(blobStoreId, 1, second.ChunkInformation.Hash, 23);
var blob = (await persistence.GetBlobInformationAsync(blobStoreId, CancellationToken.None))
    .Match(information => information, _ => throw new TopKeyNotFoundException(blobStoreId));
Console.WriteLine($"top key {blob.BlobStoreId}: {blob.Hash} level {blob.Level} length {blob.Length}");
var unknownId = Guid.NewGuid();
try
{
    (await persistence.GetBlobInformationAsync(unknownId, CancellationToken.None))
        .Match(information => information, _ => throw new TopKeyNotFoundException(unknownId));
}
catch (TopKeyNotFoundException e)
{
    Console.WriteLine(e.ToString().Split('\n')[0]);
}

await persistence.AdjustRefCountAsync(new[] { firstKey, secondKey, firstKey }.ToAsyncEnumerable(), -1);
await persistence.IncrementMaintenanceChunksRefCountByAsync(new[] { new[] { secondKey, "third" } }.ToAsyncEnumerable(), 10, CancellationToken.None);
Console.WriteLine($"adjusted: ref counts {RefCount(firstKey)}, {RefCount(secondKey)}, {RefCount("third")}");

await foreach (var missing in persistence.ChunkExistsAsync([firstKey, "missing"], verify: false, CancellationToken.None))
{
    Console.WriteLine($"not stored: {missing}");
}
foreach (var information in await persistence.GetChunkInformationAsync([firstKey, "third"]))
{
    Console.WriteLine($"chunk {information!.Hash}: length {information.Length}, stored {information.StoreLength}");
}
await foreach (var information in persistence.ListBlobs(10))
{
    Console.WriteLine($"blob {information.BlobId}: {information.BlobKey} level {information.BlobLevel} length {information.AssumedLength} last access {information.LastAccessTime:O}");
}
