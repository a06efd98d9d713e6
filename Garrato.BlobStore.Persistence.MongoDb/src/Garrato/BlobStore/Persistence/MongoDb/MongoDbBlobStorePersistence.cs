/*
 * Stores content-addressed byte chunks and blob top keys in MongoDB, backing the blob store
 * persistence interface. Chunks live in the "BlobTransferChunks" collection keyed by hash, and top
 * keys live in "TopKey" keyed by the byte form of a blob's Guid. Writes are upserts that set
 * content only on insert, so storing an existing chunk again changes at most its reference count.
 * Chunk writes run through one Polly retry pipeline built in the constructor, while reads and
 * top-key writes go straight to the driver. All collections come from a single static MongoClient
 * created on first use, and store and fetch paths record throughput and latency in
 * BlobStoreMetrics.
 */
using System.Buffers;
using System.Data;
using System.Runtime.CompilerServices;
using Garrato.BlobStore.Metrics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using OneOf.Types;
using Polly;
using Polly.Retry;
using System.Diagnostics;
using System.Linq.Expressions;

namespace Garrato.BlobStore.Persistence.MongoDb;

public class MongoDbBlobStorePersistence : IBlobStorePersistence
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<MongoDbBlobStorePersistence> _logger;
    /// <summary>
    /// Built once per instance and shared by StoreChunks and InternalStoreChunk so every chunk
    /// write gets the same retry policy.
    /// </summary>
    private readonly ResiliencePipeline _storePipeline;
    /// <summary>
    /// Static, so the database name chosen on the first OpenCollection call applies to every
    /// instance in the process.
    /// </summary>
    private static string? _databaseName;
    /// <summary>
    /// Created lazily by OpenCollection and then shared by all instances; the configuration passed
    /// to later instances is not read again.
    /// </summary>
    private static MongoClient? _mongoClient;

    public MongoDbBlobStorePersistence(
        IConfiguration configuration,
        ILogger<MongoDbBlobStorePersistence> logger)
    {
        _configuration = configuration;
        _logger = logger;

        // Create retry options with backoff settings
        var retryOptions = new RetryStrategyOptions
        {
            BackoffType = DelayBackoffType.Exponential,
            UseJitter = true,
            MaxRetryAttempts = 5,
            MaxDelay = TimeSpan.FromSeconds(3),
            Delay = TimeSpan.FromSeconds(0.1),
            OnRetry = arguments =>
            {
                // Retries can be triggered by results as well as exceptions, so a null exception
                // falls back to a fixed text.
                var message = arguments.Outcome.Exception?.Message ?? "No exception message";
                // Rounding up means any positive delay logs as at least one second: the first 0.1
                // s backoff, for example, gives Ceiling(0.1) = 1.
                var delayInSeconds = (int)Math.Ceiling(arguments.RetryDelay.TotalSeconds);

                // Only a delay of exactly zero skips the warning, since the ceiling turns every
                // positive delay into 1 or more.
                if (delayInSeconds > 0)
                {
                    // Log retry information
                    logger.LogWarning("Retrying operation in {DelaySeconds} second(s) due to exception: {Exception}", 
                        delayInSeconds, message);
                }
                // OnRetry must return a ValueTask; nothing is awaited here.
                return ValueTask.CompletedTask;
            }
        };

        // Create the resilience pipeline once
        _storePipeline = new ResiliencePipelineBuilder()
            .AddRetry(retryOptions)
            .Build();
    }

    public async Task StoreChunks(IEnumerable<ByteChunk> chunks, bool increaseRefCount, bool verify, CancellationToken cancellationToken, IDbTransaction? transaction = null)
    {
        // The lambdas below write these upserts into the shared chunk collection.
        var collection = OpenCollection<BlobEntry>("BlobTransferChunks", _configuration);
        var operations = new List<UpdateOneModel<BlobEntry>>();
        // Tracks HashOfHash values already queued in this call, so a chunk repeated in the input
        // yields one upsert and raises RefCount once, not once per copy.
        var processedHashes = new HashSet<string>();
        var stopwatch = Stopwatch.StartNew();
        var chunkCount = 0;            

        foreach (var chunk in chunks)
        {
            if (!processedHashes.Add(chunk.ChunkInformation.HashOfHash))
            {
                continue; // Skip already processed chunks
            }

            var filter = Builders<BlobEntry>.Filter.Eq(f => f.Key, chunk.ChunkInformation.HashOfHash);
            // SetOnInsert keeps an existing document's creation time, size and bytes unchanged.
            // Only a new key gets these fields written.
            var update = Builders<BlobEntry>.Update
                .SetOnInsert(f => f.CreatedAt, DateTimeOffset.UtcNow)
                .SetOnInsert(f => f.Key, chunk.ChunkInformation.HashOfHash)
                .SetOnInsert(f => f.Size, chunk.ChunkInformation.Length)
                .SetOnInsert(f => f.Value, chunk.Data.Memory);

            // Applied on both insert and match: a new chunk starts at RefCount 1, and an existing
            // one goes up by 1.
            if (increaseRefCount)
            {
                update = update.Inc(f => f.RefCount, 1);
            }

            var upsertOperation = new UpdateOneModel<BlobEntry>(filter, update)
            {
                IsUpsert = true
            };

            operations.Add(upsertOperation);
            chunkCount++;
        }

        // An empty or fully duplicate input makes no database call and records no metrics.
        if (operations.Count == 0)
        {
            return;
        }

        // Execute all upserts in a single bulk write operation with retry logic
        await _storePipeline.ExecuteAsync(async (state, ct) =>
        {
            // The operations list always holds at least one chunk here.
            await collection.BulkWriteAsync(state, cancellationToken: ct);
        }, operations, cancellationToken);

        // The measured time covers building the models plus the bulk write including any retries,
        // so retry delays inflate the latency metric.
        stopwatch.Stop();

        // Record metrics
        if (chunkCount > 0)
        {
            // Assuming the bulk operation succeeded, record throughput for successful chunks
            BlobStoreMetrics.StoreThroughput.Add(chunkCount);
            
            // Calculate average latency per chunk
            double averageLatencyMs = stopwatch.Elapsed.TotalMilliseconds / chunkCount;
            // The recorded value is the per-chunk average: 4 chunks written in 20 ms record 5 ms.
            BlobStoreMetrics.StoreLatency.Record(averageLatencyMs);
        }
    }

    /// <summary>
    /// Single-chunk counterpart of StoreChunks, with the same insert-only content and optional
    /// increment, recorded as one unit of throughput.
    /// </summary>
    public async Task StoreChunkAsync(string hash, ReadOnlyMemory<byte> data, long length, bool increaseRefCount, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var collection = OpenCollection<BlobEntry>("BlobTransferChunks", _configuration);

        await InternalStoreChunk(collection, hash, data, length, increaseRefCount, cancellationToken);
        
        stopwatch.Stop();
        
        // Record metrics for single chunk store operation
        BlobStoreMetrics.StoreThroughput.Add(1);
        // Unlike StoreChunks, the full elapsed time is recorded, since the batch size is one.
        BlobStoreMetrics.StoreLatency.Record(stopwatch.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Upserts one chunk by key through the retry pipeline; the update definition is passed as
    /// pipeline state so the lambda captures nothing that changes between attempts.
    /// </summary>
    private async Task InternalStoreChunk(IMongoCollection<BlobEntry> collection, string hash, ReadOnlyMemory<byte> data, long length, bool increaseRefCount, CancellationToken cancellationToken)
    {
        var update = Builders<BlobEntry>.Update
            .SetOnInsert(f => f.CreatedAt, DateTimeOffset.UtcNow)
            .SetOnInsert(f => f.Key, hash)
            .SetOnInsert(f => f.Size, length)
            .SetOnInsert(f => f.Value, data);

        if (increaseRefCount)
        {
            // With an increment, a first insert leaves RefCount at 1; without one, RefCount is not
            // set by this update.
            update = update.Inc(f => f.RefCount, 1);
        }

        // Execute retry logic with reusable pipeline
        await _storePipeline.ExecuteAsync(async (state, ct) =>
        {
            await collection.UpdateOneAsync(f => f.Key == hash, state, new UpdateOptions { IsUpsert = true },
                ct);
        }, update, cancellationToken);
    }

    /// <summary>
    /// Reads one chunk by hash and copies its bytes into pooled memory; level is not stored and is
    /// echoed back from the argument.
    /// </summary>
    public async Task<ByteChunk> FetchChunk(string hash, CancellationToken cancellationToken, short level = 0)
    {
        var stopwatch = Stopwatch.StartNew();
        var collection = OpenCollection<BlobEntry>("BlobTransferChunks", _configuration);
        // No retry here since FirstOrDefaultAsync will always return a result
        var chunk = await collection.Find(f => f.Key == hash).FirstOrDefaultAsync(cancellationToken);
        if (chunk == null)
        {
            _logger.LogError("Chunk with hash {Hash} not found", hash);
            // A missing hash is an error here, not a null result; -1 is passed as the second
            // constructor argument.
            throw new ChunkNotFoundException(hash, -1);
        }

        // Rent may return a block larger than asked for, so the real length is carried separately
        // into MemoryBuffer below.
        var bytes = MemoryPool<byte>.Shared.Rent(chunk.Value.Length);
        chunk.Value.CopyTo(bytes.Memory);
        
        // Record metrics
        BlobStoreMetrics.FetchThroughput.Add(1);
        // The stopwatch keeps running; the value read here covers the query and the copy.
        BlobStoreMetrics.FetchLatency.Record(stopwatch.Elapsed.TotalMilliseconds);
        
        // The returned chunk holds the rented memory owner along with the exact byte count.
        var memoryBuffer = new MemoryBuffer(bytes, chunk.Value.Length);
        
        return new ByteChunk(memoryBuffer, new ChunkInformation(hash, level, chunk.Value.Length));
    }

    public void DeleteChunk(string hash)
    {
        throw new NotImplementedException();
    }

    public Task DeleteChunkContainerAsync(string hashOfHash, CancellationToken cancellationToken = default)
    {
        // Completes at once without touching the database.
        return Task.CompletedTask; 
    }

    /// <summary>
    /// Fetches many chunks in one query and yields them as pooled copies; results follow the
    /// database's order, not the order of the hashes, and hashes with no document are simply
    /// absent.
    /// </summary>
    public async IAsyncEnumerable<ByteChunk> FetchChunks(IEnumerable<string> hashes,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var collection = OpenCollection<BlobEntry>("BlobTransferChunks", _configuration);

        // The Contains call is sent to the server as a match on the key list, and the projection
        // leaves out fields such as RefCount and CreatedAt.
        var resultList = await collection.AsQueryable()
            .Where(f => hashes.Contains(f.Key))
            .Select(c => new
                {
                    Key = c.Key,
                    Value = c.Value,
                    Size = c.Size
                }
            ).ToListAsync(cancellationToken);
        
        // Only the query is timed; copying and yielding happen after it stops.
        stopwatch.Stop();

        // An empty result records nothing, which also avoids dividing by zero below.
        if (resultList.Count > 0)
        {
            // Record successful chunk operations
            int totalSuccessfulOperations = resultList.Count;
        
            // Record throughput for successfully fetched chunks
            BlobStoreMetrics.FetchThroughput.Add(totalSuccessfulOperations);
        
            // Record average latency
            double averageLatencyMs = stopwatch.Elapsed.TotalMilliseconds / resultList.Count;
            BlobStoreMetrics.FetchLatency.Record(averageLatencyMs);
        }

        foreach (var chunk in resultList)
        {
            // Each chunk gets its own rented block, owned by the ByteChunk yielded for it.
            var bytes = MemoryPool<byte>.Shared.Rent(chunk.Value.Length);
            chunk.Value.CopyTo(bytes.Memory);
            var memoryBuffer = new MemoryBuffer(bytes, chunk.Value.Length);
            // Level is reported as -1 because the query has no level, and the stored Size is cast
            // down to int.
            yield return new ByteChunk(memoryBuffer, new ChunkInformation(chunk.Key, -1, (int)chunk.Size));
        }
    }

    /// <summary>
    /// Creates or refreshes the top key that maps a blob's Guid to its root hash, level and length.
    /// </summary>
    public async Task StoreTopHashAsync(Guid topHashId, short level, string hash, long totalLength, 
        IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        var collection = OpenCollection<MongoDbTopKey>("TopKey", _configuration);
        var dateTime = DateTimeOffset.UtcNow;

        // The Guid is stored as its 16-byte array; lookups in GetBlobInformationAsync and
        // ListBlobs use the same byte form.
        var externalKey = topHashId.ToByteArray();
        // LastAccessTime is updated on every call, while the other fields are written only when
        // the key is new. A second call with a different hash therefore keeps the first hash.
        var update = Builders<MongoDbTopKey>.Update
            .Set(f => f.LastAccessTime, dateTime)
            .SetOnInsert(f => f.BlobKey, hash)
            .SetOnInsert(f => f.BlobLevel, level)
            .SetOnInsert(f => f.CreateTime, dateTime)
            .SetOnInsert(f => f.ExternalKey, externalKey)
            .SetOnInsert(f => f.UserProperty, "")
            .SetOnInsert(f => f.AssumedLength, totalLength);

        // Unlike the chunk writes, this upsert does not go through the retry pipeline.
        await collection.UpdateOneAsync(
            f => f.ExternalKey == externalKey,
            update,
            new UpdateOptions { IsUpsert = true },
            cancellationToken);
    }

    /// <summary>
    /// Looks up a top key by the byte form of the Guid and returns NotFound instead of throwing
    /// when it is absent.
    /// </summary>
    public async Task<OneOf.OneOf<BlobInformation, NotFound>> GetBlobInformationAsync(Guid blobStoreId, CancellationToken cancellationToken)
    {
        var collection = OpenCollection<MongoDbTopKey>("TopKey", _configuration);
        // No retry here since FirstOrDefaultAsync will always return a result
        var topKey = await collection.Find(f => f.ExternalKey == blobStoreId.ToByteArray()).FirstOrDefaultAsync(cancellationToken);
        if (topKey == null)
        {
            return new NotFound();
        }

        return new BlobInformation(
                                blobstoreId: blobStoreId,
                                hash: topKey.BlobKey,
                                level: topKey.BlobLevel,
                                totalFileLength: topKey.AssumedLength);
    }

    /// <summary>
    /// Returns, for each hash that exists, its key, its stored Size and the actual byte length of
    /// its value. Missing hashes are left out, so the array can be shorter than the input.
    /// </summary>
    public async Task<ChunkInfo[]> GetChunkInformationAsync(IEnumerable<string> hashes,
        CancellationToken cancellationToken = default)
    {
        var collection = OpenCollection<BlobEntry>("BlobTransferChunks", _configuration);

        // No retry here since ToListAsync will always return a result
        var chunkInformation = await collection.AsQueryable()
            .Where(f => hashes.Contains(f.Key))
            .ToListAsync(cancellationToken);
        // Whole documents are loaded here, including the chunk bytes, because only Value.Length is
        // needed for the third field.
        return chunkInformation.Select(c => new ChunkInfo(c.Key, c.Size, c.Value.Length)).ToArray();
    }

    /// <summary>
    /// Adds count, which may be negative, to the RefCount of the given hashes in batches of 128
    /// keys per UpdateMany.
    /// </summary>
    public async Task AdjustRefCountAsync(IAsyncEnumerable<string> hashes, short count, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        // Shared across all batches, so a hash that reappears in a later group is not adjusted a
        // second time within this call.
        var uniqueHashes = new HashSet<string>();
        var collection = OpenCollection<BlobEntry>("BlobTransferChunks", _configuration);
        
        // Grouping bounds the key list of each update; for example, 300 hashes become updates of
        // 128, 128 and 44 keys.
        await foreach (var hashGroup in hashes.Grouped(128).WithCancellation(cancellationToken))
        {
            var uniqueHashesInGroup = hashGroup.Where(hash => uniqueHashes.Add(hash));
            
            var updateDefinition = Builders<BlobEntry>.Update.Inc(f => f.RefCount, count);
            var filterDefinition = Builders<BlobEntry>.Filter.In(f => f.Key, uniqueHashesInGroup);

            // Hashes with no document match nothing, and no upsert happens, so missing chunks stay
            // missing.
            await collection.UpdateManyAsync(filterDefinition, updateDefinition, null, cancellationToken);
        }
    }

    /// <summary>
    /// Yields the subset of the given hashes that have no chunk document yet, i.e. those that still
    /// need to be stored.
    /// </summary>
    public async IAsyncEnumerable<string> ChunkExistsAsync(HashSet<string> hashes, bool verify,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var collection = OpenCollection<BlobEntry>("BlobTransferChunks", _configuration);
        
        // Create a filter to query all hashes at once
        var filter = Builders<BlobEntry>.Filter.In(f => f.Key, hashes);
        
        // Project only the Key field to minimize network traffic
        var projection = Builders<BlobEntry>.Projection.Expression(f => f.Key);
        
        var existingHashesList = await collection.Find(filter)
            .Project(projection)
            .ToListAsync(cancellationToken);

        // Convert to HashSet for faster lookups
        var existingHashes = new HashSet<string>(existingHashesList);
        
        // Calculate chunk reuse rate and record the metric
        if (hashes.Count > 0)
        {
            // Percentage of requested hashes already present: 10 requested with 4 found records
            // 40.
            double reuseRate = (double)existingHashes.Count / hashes.Count * 100;
            BlobStoreMetrics.ChunkReuseRate.Record(reuseRate);
        }

        // Yield only the hashes that don't exist in the database
        foreach (var hash in hashes)
        {
            if (!existingHashes.Contains(hash))
            {
                yield return hash;
            }
        }
    }

    /// <summary>
    /// Gets a typed collection from the shared client, creating it from the "BlobStorePersistence"
    /// connection string on first use.
    /// </summary>
    private static IMongoCollection<T> OpenCollection<T>(string collectionName, IConfiguration configuration)
    {
        if (_mongoClient == null)
        {
            var connectionString = configuration.GetConnectionString("BlobStorePersistence");
            _mongoClient = new MongoClient(connectionString);
            // A connection string without a database path falls back to "BlobTransferDb".
            _databaseName = MongoUrl.Create(connectionString).DatabaseName ?? "BlobTransferDb";
        }
        
        return _mongoClient
            .GetDatabase(_databaseName)
            .GetCollection<T>(collectionName);
    }

    public IAsyncEnumerable<TopKeyExternalKey> GetAllTopKeyInformationAsync(CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<int> SetNonMaintenanceChunksRefCountToAsync(int refCount, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
    
    /// <summary>
    /// Applies changeAmount to every hash group with one UpdateMany per group. Unlike
    /// AdjustRefCountAsync, it does not deduplicate across groups.
    /// </summary>
    public async Task<int> IncrementMaintenanceChunksRefCountByAsync(IAsyncEnumerable<IEnumerable<string>> hashes, int changeAmount, CancellationToken cancellationToken)
    {
        var collection = OpenCollection<BlobEntry>("BlobTransferChunks", _configuration);
        
        // this count isnt used.
        await foreach(var hashGroup in hashes.WithCancellation(cancellationToken))
            {
                var updateDefinition = Builders<BlobEntry>.Update.Inc(f => f.RefCount, changeAmount);
                var filterDefinition = Builders<BlobEntry>.Filter.In(f => f.Key, hashGroup);
    
                // Batch update the refcount for these hashes.
                await collection.UpdateManyAsync(filterDefinition, updateDefinition, null, cancellationToken);
            }
    
            // The result is always 0, whatever number of documents was updated.
            return 0;
    }

    public Task<int> UpdateMaintenanceChunkRefCountBackToNormalAsync(int maintenanceChunkRefCount, CancellationToken cancellationToken)
    {
        // not implemented because it shouldnt be needed in mongo.
        throw new NotImplementedException();
    }

    public Task<int> DeleteMaintenanceChunkRefCountAsync(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<int> RemoveZeroRefCountChunksAsync(bool force, DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<int> RemoveOneContainerWithZeroRefCountChunksAsync(bool force, DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<int> SetTopKeyDeleteTimeAsync(Guid[] blobStoreFileIdsFilter, DateTime? greaterThanDeleteDateFilter, DateTime? newDeleteDate,
        CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Streams up to count top keys, turning each into BlobInfoEx with its Guid back in string
    /// form.
    /// </summary>
    public async IAsyncEnumerable<BlobInfoEx> ListBlobs(int count, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var collection = OpenCollection<MongoDbTopKey>("TopKey", _configuration);

        IAsyncCursor<MongoDbTopKey> cursor = null;
        // Take is applied on the server, and the cursor fetches batches as MoveNextAsync advances.
        cursor = await collection.AsQueryable().Take(count).ToCursorAsync(cancellationToken);
         while(await cursor.MoveNextAsync(cancellationToken))
         {
             foreach(var topKey in cursor.Current)
             {
                 // Rebuilds the Guid from the 16 bytes written by StoreTopHashAsync, so the string
                 // matches the original id.
                 var guid = new Guid(topKey.ExternalKey);
                 var guidString = guid.ToString();
                 // Missing access or delete times become DateTimeOffset.MinValue, and the long
                 // AssumedLength is cast to int.
                 yield return new BlobInfoEx(guidString, topKey.BlobKey, (int)topKey.BlobLevel, topKey.LastAccessTime ?? DateTimeOffset.MinValue, topKey.DeleteTime ?? DateTimeOffset.MinValue, (int)topKey.AssumedLength);
             }
         }
    }

    public Task<int> DeleteTopKeyAsync(Guid blobStoreId,  IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }

    public Task<IDbTransaction> BeginTransaction(CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }

    public Task CommitTransaction(IDbTransaction transaction, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }

    public Task RollbackTransaction(IDbTransaction transaction, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }
    public Task<int> DeleteTopKeysAsync(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<int> SetDeleteTimeOfZeroRefCountChunksAsync(DateTime newDeleteTime, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<int> RemoveUnusedBlobFilesAsync(CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}
