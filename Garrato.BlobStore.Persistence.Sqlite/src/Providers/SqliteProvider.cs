/*
 * Keeps the chunk index and the top-level key records in a SQLite database through Dapper, using
 * two tables. Blob has one row per chunk hash with its container path, offset, lengths, reference
 * count and delete time. TopKey has one row per external Guid, stored as its 16 bytes, and points
 * at a root chunk hash and level. Each public method builds a parameterized query and either opens
 * its own connection through CreateConnection or reuses the connection of a passed transaction,
 * leaving that connection open. InitializeDatabase creates and migrates the tables, so it has to
 * run before the other calls. RefCount -1 means the count is unknown, 0 means unreferenced and due
 * for cleanup once DeleteTime passes, positive values count references, and values below -1 mark
 * rows taking part in a maintenance recount.
 */
using System.Data;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using Dapper;
using Garrato.BlobStore.Configuration;
using static Garrato.BlobStore.Persistence.Sqlite.Providers.SqliteModels;
using Microsoft.Data.Sqlite;
using OneOf;
using OneOf.Types;
using NotFound = OneOf.Types.NotFound;

namespace Garrato.BlobStore.Persistence.Sqlite.Providers;

/// <summary>
/// Holds no connection between calls; each method, or each transaction from BeginTransaction, gets
/// its own connection built from the configured connection string.
/// </summary>
public class SqliteProvider : ISqliteProvider
{
    /// <summary>
    /// Supplies BlobStorePersistence, which is used both as the SQLite connection string and, in
    /// InitializeDatabase, as the source of the database file path.
    /// </summary>
    private readonly BlobStoreOptions _options;

    public SqliteProvider(BlobStoreOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Reads TopKey rows, not Blob rows, and returns at most count of them; with no ORDER BY, which
    /// rows come back is up to SQLite.
    /// </summary>
    public SqliteModels.BlobInfoDto[] ListBlobs(int count)
    {
        var sql = $@"SELECT ExternalKey, BlobKey, BlobLevel, CreateTime, LastAccessTime, DeleteTime, AssumedLength
FROM TopKey
LIMIT {count}";
        using var conn = CreateConnection();
        return conn.Query<BlobInfoDto>(sql).ToArray();
    }

    public OneOf<ChunkPositionDto, OneOf.Types.NotFound> GetChunkLocation(string hash)
    {
        // The aliases rename columns to the DTO's property names, so Dapper maps StoreLength to
        // Length and PlainLength to ChunkLength.
        var query = @"SELECT Key as Hash, PartialPathToContainer, Offset, StoreLength as Length, PlainLength as ChunkLength
FROM Blob
WHERE Key = @hash";

        var parameters = new DynamicParameters();
        parameters.Add("@hash", hash);

        using var connection = CreateConnection();
        var chunkPosition = connection.QueryFirstOrDefault<ChunkPositionDto>(query, parameters);

        // QueryFirstOrDefault yields null when no row has that key, and that case becomes NotFound
        // instead of a null DTO.
        return chunkPosition is not null
            ? chunkPosition
            : new OneOf.Types.NotFound();
    }

    public async IAsyncEnumerable<ChunkPositionDto> GetChunkLocationsAsync(IEnumerable<string> hash,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Dapper expands IN @values into one parameter per element of the sequence. Hashes with no
        // row are simply left out, and rows need not come back in input order.
        var query = @"SELECT Key as Hash, PartialPathToContainer, Offset, StoreLength as Length, PlainLength as ChunkLength
FROM Blob
WHERE Key IN @values";

        // The connection stays open while the caller enumerates, and it is disposed when iteration
        // completes or the consumer stops early.
        using var connection = CreateConnection();
        var chunkPositions = connection.QueryUnbufferedAsync<ChunkPositionDto>(
            query,
            new
            {
                values = hash
            }).WithCancellation(cancellationToken);
        await foreach (var chunkPosition in chunkPositions)
        {
            yield return chunkPosition;
        }
    }

    public OneOf<TopKeyInformationDto, OneOf.Types.NotFound> FetchTopKey(Guid BlobStoreId)
    {
        var query = @"SELECT BlobKey, BlobLevel, CreateTime, LastAccessTime, DeleteTime, AssumedLength, UserProperty
From TopKey
WHERE ExternalKey = @BlobStoreId";

        var parameters = new DynamicParameters();
        // ExternalKey is a blob column, so the Guid is compared as its ToByteArray bytes, the same
        // encoding StoreTopKey writes.
        parameters.Add("@BlobStoreId", BlobStoreId.ToByteArray());

        using var connection = CreateConnection();
        var topKeyInformation = connection.QueryFirstOrDefault<TopKeyInformationDto>(query, parameters);

        return topKeyInformation is not null
            ? topKeyInformation
            : new OneOf.Types.NotFound();
    }

    /// <summary>
    /// Handles three cases. A known hash with increaseRefCount gets RefCount+1 and its DeleteTime
    /// cleared. An unknown hash is inserted with RefCount 1 or 0. A known hash without
    /// increaseRefCount keeps its count but has its location and lengths overwritten.
    /// </summary>
    public void StoreChunk(string hash, string path, long position, long storeLength,  long plainLength, bool increaseRefCount,
        IDbTransaction? transaction)
    {
        var query = @"SELECT Key FROM Blob
WHERE Key = @hash";
        var parameters = new DynamicParameters();
        parameters.Add("@hash", hash);

        // With a transaction, the statements must run on its connection to take part in it;
        // otherwise a fresh connection is opened here and disposed at the end.
        IDbConnection connection = transaction?.Connection ?? CreateConnection();
        // A missing row gives null, which never equals hash, so alreadyStored is false.
        var alreadyStored = connection.QueryFirstOrDefault<string?>(query, parameters, transaction) == hash;

        if (increaseRefCount && alreadyStored)
        {
            UpdateRefCount(hash, connection, transaction);
        }
        else if (!alreadyStored)
        {
            AddChunk(hash, path, position, storeLength, plainLength, increaseRefCount, connection, transaction);
        }
        else if (alreadyStored && increaseRefCount == false)
        {
            var updateQuery = @"UPDATE Blob
SET PartialPathToContainer = @path,
    Offset = @position,
    StoreLength = @storeLength,
    PlainLength = @plainLength
WHERE Key = @hash";
            var updateParameters = new DynamicParameters();
            updateParameters.Add("@hash", hash);
            updateParameters.Add("@path", path);
            updateParameters.Add("@position", position);
            updateParameters.Add("@storeLength", storeLength);
            updateParameters.Add("@plainLength", plainLength);

            connection.Execute(updateQuery, updateParameters, transaction);
        }

        //If there is a transaction, we are in a transaction, so we don't want to close the connection
        if (transaction is null)
        {
            connection.Dispose();
            return;
        }
    }
    
    /// <summary>
    /// Only moves an existing row and never inserts one; false means no row had that hash.
    /// </summary>
    public bool ReplaceChunkLocation(string hash, string path, long position, long storeLength, long plainLength)
    {
        var query = @"UPDATE Blob
SET PartialPathToContainer = @path,
    Offset = @position,
    StoreLength = @storeLength,
    PlainLength = @plainLength
WHERE Key = @hash";

        var parameters = new DynamicParameters();
        parameters.Add("@hash", hash);
        parameters.Add("@path", path);
        parameters.Add("@position", position);
        parameters.Add("@storeLength", storeLength);
        parameters.Add("@plainLength", plainLength);
         

        using var connection = CreateConnection();
        var updatedRows = connection.Execute(query, parameters);
        return updatedRows > 0;
    }

    /// <summary>
    /// Deletes the row whatever its RefCount is, and does nothing when the hash is absent.
    /// </summary>
    public void DeleteChunk(string hash)
    {
        var query = @"DELETE FROM Blob
WHERE Key = @hash";

        var parameters = new DynamicParameters();
        parameters.Add("@hash", hash);

        using var connection = CreateConnection();
        connection.Execute(query, parameters);
    }

    public void StoreTopKey(Guid topHashId, string hash, short level, long totalLength,
        IDbTransaction? transaction = null)
    {
        // INSERT OR IGNORE leaves an existing row for the same ExternalKey unchanged, so storing a
        // second hash under that Guid has no effect.
        var query = @"INSERT OR IGNORE INTO TopKey (ExternalKey, BlobKey, BlobLevel, CreateTime, LastAccessTime, AssumedLength, UserProperty)
VALUES (@topHashId, @hash, @level, @createTime, @lastAccessTime, @assumedLength, @userProperty)";

        var parameters = new DynamicParameters();
        parameters.Add("@topHashId", topHashId.ToByteArray());
        parameters.Add("@hash", hash);
        parameters.Add("@level", level);
        parameters.Add("@createTime", DateTimeOffset.UtcNow);
        parameters.Add("@lastAccessTime", DateTimeOffset.UtcNow);
        parameters.Add("@assumedLength", totalLength);
        parameters.Add("@userProperty", null);

        IDbConnection connection =  transaction?.Connection ?? CreateConnection();

        connection.Execute(query, parameters, transaction);
        if (transaction is null)
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// count is written into the SQL text as a number. For count -3 on RefCount 2 the result is
    /// MAX(0, -1) = 0, and because 0 &gt; 0 is false, DeleteTime gets set. For count 2 on RefCount
    /// 0 the result is 2 and DeleteTime is cleared. An increase also reaches rows below 0: -1 plus
    /// 1 becomes 0 and gets a DeleteTime.
    /// </summary>
    public void AdjustRefCount(string[] hashes, int count, IDbTransaction? transaction = null)
    {
        var countChange = (count > 0) 
            ? $"RefCount + {count}"
            : $"MAX(0, RefCount - {Math.Abs(count)})";
        // A decrease only touches rows with a known count, so unknown (-1) and maintenance rows
        // keep their value.
        var countFilter = (count > 0) ? "" : " AND RefCount >= 0";

        // Inside the CASE, countChange is evaluated against the row before the update, so it
        // repeats the same new value that is assigned to RefCount.
        var query = $@"UPDATE Blob
SET RefCount = {countChange},
DeleteTime = CASE
    WHEN {countChange} > 0 THEN NULL
    ELSE @deleteTime
END
WHERE Key in @hashes{countFilter}";
        var parameters = new DynamicParameters();
        parameters.Add("@deleteTime", DateTime.UtcNow);
        parameters.Add("@hashes", hashes);

        IDbConnection connection = transaction?.Connection ?? CreateConnection();
        
        connection.Execute(query, parameters, transaction);
        if (transaction is null && connection is not null)
        {
            connection.Dispose();
        }
    }


    public string[] CheckChunkExistence(string[] hashes)
    {
        // Rows with RefCount -1 or 0 count as absent here, just like hashes with no row.
        var query = @"SELECT Key
FROM Blob
WHERE Key IN @hashes AND RefCount > 0";

        var parameters = new DynamicParameters();
        parameters.Add("@hashes", hashes);

        using var connection = CreateConnection();
        var existsInStore = connection.Query<string>(query, parameters).ToHashSet();
        // Returns the hashes that are missing, in input order; a duplicated missing hash appears
        // once for each time it was passed in.
        return hashes.Where(h => !existsInStore.Contains(h)).ToArray();
    }

    /// <summary>
    /// Buffers every found key into a set before yielding anything, then yields the missing hashes
    /// in the HashSet's enumeration order.
    /// </summary>
    public async IAsyncEnumerable<string> CheckChunkExistenceAsync(HashSet<string> hashes)
    {
        var query = @"SELECT Key
FROM Blob
WHERE Key IN @hashes AND RefCount > 0";
        var parameters = new DynamicParameters();
        parameters.Add("@hashes", hashes);
        await using var connection = await CreateConnectionAsync();

        var existsInStore = await connection.QueryUnbufferedAsync<string>(query, parameters).ToHashSetAsync();

        foreach (var hash in hashes)
        {
            if (!existsInStore.Contains(hash))
            {
                yield return hash;
            }
        }
    }

    public ChunkInfo[] FetchChunkInformation(System.Collections.Immutable.ImmutableArray<string> commandsHashes)
    {
        // Length here is the plain length, and hashes without a row produce no entry.
        const string query = @"SELECT Key as Hash, PlainLength as Length, StoreLength
FROM Blob
WHERE Key IN @hashes";

        var parameters = new DynamicParameters();
        parameters.Add("@hashes", commandsHashes);

        using var connection = CreateConnection();

        return connection.Query<ChunkInfo>(query, param: parameters).ToArray();
    }
    
    /// <summary>
    /// Returns the default value of ChunkInfo when no row has that hash; RefCount is also read so
    /// that SetChunkInformation can write back a changed count.
    /// </summary>
    public SqliteModels.ChunkInfo GetChunkInformation(string hash)
    {
        const string query = @"SELECT Key as Hash, PlainLength as Length, StoreLength, RefCount
FROM Blob
WHERE Key = @hash";

        var parameters = new DynamicParameters();
        parameters.Add("@hash", hash);

        using var connection = CreateConnection();

        return connection.QueryFirstOrDefault<SqliteModels.ChunkInfo>(query, param: parameters);
    }

    /// <summary>
    /// Writes only RefCount; the other fields of chunkInformation are ignored, and nothing changes
    /// when the hash has no row.
    /// </summary>
    public void SetChunkInformation(SqliteModels.ChunkInfo chunkInformation)
    {
        const string query = @"UPDATE Blob
SET RefCount = @refCount
WHERE Key = @hash";

        var parameters = new DynamicParameters();
        parameters.Add("@refCount", chunkInformation.RefCount);
        parameters.Add("@hash", chunkInformation.Hash);

        using var connection = CreateConnection();
        connection.Execute(query, parameters);
    }

    public async Task InitializeDatabase()
    {
        #region create database and containing directory if not exist

        // Takes the text between "Data Source=" and the next ';', or to the end of the string. For
        // "Data Source=data/index.db;Cache=Shared" this gives "data/index.db", and the directory
        // "data" is created.
        var dataSouceIndex = _options.BlobStorePersistence.IndexOf("Data Source=", StringComparison.Ordinal) + "Data Source=".Length;
        var dataSourceEndIndex = _options.BlobStorePersistence.IndexOf(';', dataSouceIndex);
        if (dataSourceEndIndex < 0)
        {
            dataSourceEndIndex = _options.BlobStorePersistence.Length;
        }

        var databaseFilePath = _options.BlobStorePersistence[dataSouceIndex..dataSourceEndIndex];
        var dbDirectoryPath = Path.GetDirectoryName(databaseFilePath);

        // A bare file name has an empty directory part, so nothing is created for it.
        if (!string.IsNullOrEmpty(dbDirectoryPath))
        {
            Directory.CreateDirectory(dbDirectoryPath);
        }

        #endregion


        await using SqliteConnection connection = await CreateConnectionAsync();

        // On a fresh database CreateBlobTable already makes RefCount and DeleteTime, so the
        // migration checks find them and skip their ALTER statements.
        await CreateBlobTable();

        await MigrateBlobTable();

        await CreateTopKeyTable();
    }

    private async Task<SqliteConnection> CreateConnectionAsync()
    {
        SqliteConnection connection = new SqliteConnection(_options.BlobStorePersistence);

        // WAL lets readers proceed while one writer commits. journal_size_limit is in bytes and
        // trims the WAL file after checkpoints, and busy_timeout waits up to 5000 ms for a lock
        // before reporting SQLITE_BUSY.
        await connection.ExecuteAsync(@"PRAGMA journal_mode = WAL;");
        await connection.ExecuteAsync(@"PRAGMA synchronous = NORMAL;");
        await connection.ExecuteAsync(@"PRAGMA journal_size_limit = 6144000;");
        await connection.ExecuteAsync(@"PRAGMA busy_timeout = 5000;");
        return connection;
    }

    /// <summary>
    /// Returns an opened connection that the caller owns and has to dispose.
    /// </summary>
    private SqliteConnection CreateConnection()
    {
        SqliteConnection connection = new SqliteConnection(_options.BlobStorePersistence);

        connection.Open();
        connection.Execute(@"PRAGMA journal_mode = WAL;");
        connection.Execute(@"PRAGMA synchronous = NORMAL;");
        connection.Execute(@"PRAGMA journal_size_limit = 6144000;");
        connection.Execute(@"PRAGMA busy_timeout = 5000;");
        return connection;
    }

    private void AddChunk(string hash, string path, long position, long storeLength, long plainLength, bool increaseRefCount, IDbConnection connection, IDbTransaction? transaction)
    {
        // The starting count is written as a literal into the SQL; DeleteTime is left at its
        // column default of NULL.
        var increment = increaseRefCount ? 1 : 0;
        var query = $@"INSERT INTO Blob (Key, PartialPathToContainer, Offset, StoreLength, PlainLength, RefCount)
VALUES (@hash, @path, @position, @storeLength, @plainLength, {increment})";

        var parameters = new DynamicParameters();
        parameters.Add("@hash", hash);
        parameters.Add("@path", path);
        parameters.Add("@position", position);
        parameters.Add("@storeLength", storeLength);
        parameters.Add("@plainLength", plainLength);

        connection.Execute(query, parameters, transaction);
    }

    /// <summary>
    /// Clearing DeleteTime takes a chunk that was unreferenced out of the cleanup set as soon as it
    /// gains a reference.
    /// </summary>
    private void UpdateRefCount(string hash, IDbConnection connection, IDbTransaction? transaction)
    {
        var query = @"UPDATE Blob
SET RefCount = RefCount + 1, DeleteTime = NULL
WHERE Key = @hash";

        var parameters = new DynamicParameters();
        parameters.Add("@hash", hash);

        connection.Execute(query, parameters, transaction);
    }

    private async Task CreateBlobTable()
    {
        // RefCount defaults to -1, which marks a chunk whose references have not been counted. The
        // indexes back the lookups by count and by container and offset.
        var query = @"CREATE TABLE IF NOT EXISTS Blob
(
    Key TEXT PRIMARY KEY,
    PartialPathToContainer TEXT NOT NULL,
    Offset INTEGER NOT NULL,
    StoreLength INTEGER NOT NULL,
    PlainLength INTEGER,
    RefCount INTEGER NOT NULL DEFAULT -1,
    DeleteTime text DEFAULT NULL
)";

        await using var connection = await CreateConnectionAsync();
        await connection.ExecuteAsync(query);
        await connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS ChunkRefCountIndex ON Blob (RefCount)");
        await connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS BlobContainerOffsetIndex ON Blob (PartialPathToContainer, Offset)");
        await connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS BlobContainerRefCountIndex ON Blob (PartialPathToContainer,  RefCount)");
    }

    /// <summary>
    /// Detects each column by a LIKE match on the table's stored CREATE statement in sqlite_master,
    /// so every step can be rerun and is skipped once its column is present.
    /// </summary>
    private async Task MigrateBlobTable()
    {
        await using var connection = await CreateConnectionAsync();

        // Remove LastRequested
        {
            var containsLastRequested =
                await connection.ExecuteScalarAsync(
                    "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'Blob' AND sql LIKE '%LastRequested%';");
            // ExecuteScalarAsync gives null when no sqlite_master row matches.
            if (containsLastRequested is not null && containsLastRequested != DBNull.Value)
            {
                // Copies the five kept columns to a backup table, then rebuilds Blob without
                // LastRequested; the next two steps add RefCount and DeleteTime back with defaults
                // -1 and NULL.
                await connection.ExecuteAsync("DROP TABLE IF EXISTS BlobBackupOnMigrate");
                await connection.ExecuteAsync(
                    "CREATE TABLE IF NOT EXISTS BlobBackupOnMigrate AS SELECT Key, PartialPathToContainer, Offset, StoreLength, PlainLength FROM Blob");
                await connection.ExecuteAsync("DROP TABLE IF EXISTS Blob");
                await connection.ExecuteAsync(
                    "CREATE TABLE Blob (Key TEXT PRIMARY KEY, PartialPathToContainer TEXT NOT NULL, Offset INTEGER NOT NULL, StoreLength INTEGER NOT NULL, PlainLength INTEGER)");
                await connection.ExecuteAsync(
                    "INSERT INTO Blob (Key, PartialPathToContainer, Offset, StoreLength, PlainLength) SELECT Key, PartialPathToContainer, Offset, StoreLength, PlainLength FROM BlobBackupOnMigrate");
            }
        }

        // Add RefCount
        {
            var containsRefCount =
                await connection.ExecuteScalarAsync(
                    "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'Blob' AND sql LIKE '%RefCount%';");
            if (containsRefCount is null || containsRefCount == DBNull.Value)
            {
                await connection.ExecuteAsync("ALTER TABLE Blob ADD COLUMN RefCount integer NOT NULL DEFAULT -1");
                await connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS ChunkRefCountIndex ON Blob (RefCount)");
            }
        }

        //Add DeleteTime
        {
            var containsDeleteTime =
                await connection.ExecuteScalarAsync(
                    "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'Blob' AND sql LIKE '%DeleteTime%';");
            if (containsDeleteTime is null || containsDeleteTime == DBNull.Value)
            {
                await connection.ExecuteAsync("ALTER TABLE Blob ADD COLUMN DeleteTime text DEFAULT NULL");
                await connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS ChunkDeleteTimeIndex ON Blob (DeleteTime)");
            }
        }

        await connection.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS BlobContainerOffsetIndex ON Blob (PartialPathToContainer, Offset)");
        await connection.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS BlobContainerRefCountIndex ON Blob (PartialPathToContainer,  RefCount)");
        //Add Index's for faster query
    }

    private async Task CreateTopKeyTable()
    {
        // ExternalKey holds the 16 bytes of the Guid, and AssumedLength defaults to -1 when it is
        // not given.
        var query = @"CREATE TABLE IF NOT EXISTS TopKey (
ExternalKey blob PRIMARY KEY,
BlobKey text NOT NULL,
BlobLevel integer NOT NULL,
CreateTime text NOT NULL,
LastAccessTime text NOT NULL,
DeleteTime text DEFAULT NULL,
AssumedLength integer DEFAULT -1,
UserProperty text
)";

        await using var connection = await CreateConnectionAsync();
        await connection.ExecuteAsync(query);
        await connection.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS TopKeyDeleteTimeIndex ON TopKey (DeleteTime)");
    }

    public TopKeyInformationDto[] FetchAllTopKey()
    {
        // Rows with a negative BlobLevel are left out of the result.
        const string query = @"SELECT ExternalKey, BlobKey, BlobLevel, CreateTime, LastAccessTime, DeleteTime, AssumedLength, UserProperty
FROM TopKey
WHERE BlobLevel >= 0";

        using var connection = CreateConnection();

        return connection.Query<TopKeyInformationDto>(query).ToArray();
    }

    /// <summary>
    /// Moves every row with a known count (0 or more) to refCount and returns how many rows
    /// changed; rows at -1 or below keep their value.
    /// </summary>
    public int SetNonMaintenanceChunksRefCountTo(int refCount)
    {
        const string query = @"UPDATE Blob
SET RefCount = @refCount
WHERE RefCount > -1";

        var parameters = new DynamicParameters();
        parameters.Add("@refCount", refCount);

        using var connection = CreateConnection();
        return connection.Execute(query, parameters);
    }

    public int IncrementMaintenanceChunksRefCountBy(IEnumerable<string> blobKeys, int changeAmount)
    {
        // Only rows already below -1 change; changeAmount is written into the text, and nameof
        // yields "@blobKeys" to match the parameter name.
        var query = @$"UPDATE Blob
SET RefCount = RefCount + {changeAmount}
WHERE
RefCount < -1
AND Key in @{nameof(blobKeys)}";

        var parameters = new DynamicParameters();
        parameters.Add("@blobKeys", blobKeys);

        using var connection = CreateConnection();
        return connection.Execute(query, parameters);
    }

    public int UpdateMaintenanceChunkRefCountBackToNormal(int maintenanceChunkRefCount)
    {
        // With Math.Abs either sign works. Rows set to -1000 and then raised by 1 twice sit at
        // -998, which becomes -998 + 1000 = 2. A row still at -1000 becomes 0, the unreferenced
        // state.
        var maintenanceCount = Math.Abs(maintenanceChunkRefCount);
        const string query = @"UPDATE Blob
SET RefCount = CASE
    WHEN RefCount <= @maintenanceChunkRefCount * -1
    THEN 0
    ELSE RefCount + @maintenanceChunkRefCount
END
WHERE RefCount < -1";
        var parameters = new DynamicParameters();
        parameters.Add("@maintenanceChunkRefCount", maintenanceCount);

        using var connection = CreateConnection();
        return connection.Execute(query, parameters);
    }

    public int DeleteMaintenanceChunkRefCount(DateTime lessEqualDeleteTimeFilter)
    {
        // Rows still below -1 were left by a recount that never finished; those with a delete time
        // had no reference when it began.
        const string query = @"DELETE FROM Blob
WHERE RefCount < -1
AND DeleteTime <= @lessEqualDeleteTimeFilter";

        var parameters = new DynamicParameters();
        // A DateTime of Local or Unspecified kind takes the machine's local offset when wrapped in
        // DateTimeOffset.
        parameters.Add("@lessEqualDeleteTimeFilter", new DateTimeOffset(lessEqualDeleteTimeFilter));

        using var connection = CreateConnection();
        return connection.Execute(query, parameters);
    }

    /// <summary>
    /// Returns chunks with RefCount 0 from at most limitToContainerCount containers that have such
    /// chunks, and ignoreExpiration drops the DeleteTime filter in both places.
    /// IsContainerFullyExpired is 1 only when no chunk in that container has RefCount above 0. Hash
    /// is not selected, so it stays unset on the DTOs.
    /// </summary>
    public ChunkPositionDto[] GetZeroRefCountExpiredDeleteTimeChunks(bool ignoreExpiration, DateTimeOffset lessEqualDeleteTimeFilter, int? limitToContainerCount = null)
    {
        var expirationFilter = ignoreExpiration ? "" : " AND DeleteTime <= @lessEqualDeleteTimeFilter";
        var query = $@"SELECT
    PartialPathToContainer,
    Offset,
    StoreLength as Length,
    PlainLength as ChunkLength,
    DeleteTime,
    CASE WHEN NOT EXISTS (
        SELECT 1 FROM Blob b2
        WHERE b2.PartialPathToContainer = Blob.PartialPathToContainer
        AND b2.RefCount > 0
    ) THEN 1 ELSE 0 END as IsContainerFullyExpired
FROM Blob
WHERE RefCount = 0{expirationFilter}
AND PartialPathToContainer IN (
    SELECT DISTINCT PartialPathToContainer FROM Blob
    WHERE RefCount = 0{expirationFilter}
    LIMIT @limitToContainerCount
)";
        
        var parameters = new DynamicParameters();
        parameters.Add("@lessEqualDeleteTimeFilter", lessEqualDeleteTimeFilter);
        // Calculate limit for containers
        limitToContainerCount ??= 1; // we limit at least to 1 container to always get the next container for cleanup
        // Only null is replaced; an explicit 0 is kept and the query returns no rows.
        parameters.Add("@limitToContainerCount", limitToContainerCount);
        
        using var connection = CreateConnection();
        return connection.Query<ChunkPositionDto>(query, param: parameters).ToArray();
    }


    /// <summary>
    /// The transaction owns its connection, and methods that accept it run on
    /// transaction.Connection; end it through CommitTransaction or RollbackTransaction, which
    /// dispose both.
    /// </summary>
    public IDbTransaction BeginTransaction()
    {
        var connection = CreateConnection();
        var transaction = connection.BeginTransaction();
        return transaction;
    }

    public void CommitTransaction(IDbTransaction dbTransaction)
    {
        // The connection is read before Commit so that it can still be disposed once the
        // transaction has ended.
        var connection = dbTransaction.Connection;
        dbTransaction.Commit();
        dbTransaction.Dispose();
        connection?.Dispose();
    }

    public void RollbackTransaction(IDbTransaction dbTransaction)
    {
        var connection = dbTransaction.Connection;
        dbTransaction.Rollback();
        dbTransaction.Dispose();
        connection?.Dispose();
    }

    /// <summary>
    /// Shifts offsets within the half-open range [greaterEqual, smaller) of one container. Removing
    /// a 100-byte gap with range [500, 1000) turns offsets 500 and 800 into 400 and 700. A
    /// transaction with a connection is required.
    /// </summary>
    public int DecreaseChunkOffset(IDbTransaction dbTransaction, string wherePartialPathToContainer,
        long whereOffsetGreaterEqualThan, long whereOffsetSmallerThan, int decreaseOffsetBy)
    {
        var query = @"UPDATE Blob
SET Offset = Offset - @decreaseOffsetBy
WHERE PartialPathToContainer = @wherePartialPathToContainer
AND Offset >= @whereOffsetGreaterEqualThan
AND Offset < @whereOffsetSmallerThan";

        var parameters = new DynamicParameters();

        parameters.Add("@decreaseOffsetBy", decreaseOffsetBy);
        parameters.Add("@wherePartialPathToContainer", wherePartialPathToContainer);
        parameters.Add("@whereOffsetGreaterEqualThan", whereOffsetGreaterEqualThan);
        parameters.Add("@whereOffsetSmallerThan", whereOffsetSmallerThan);

        return dbTransaction.Connection.Execute(query, parameters, dbTransaction);
    }

    /// <summary>
    /// Renames the container for every chunk row in it inside the given transaction and returns the
    /// number of rows changed.
    /// </summary>
    public int UpdateChunkPartialPathToContainer(IDbTransaction dbTransaction, string oldPartialPathToContainer,
        string newPartialPathToContainer)
    {
        var query = @"UPDATE Blob
SET PartialPathToContainer = @newPartialPathToContainer
WHERE PartialPathToContainer = @oldPartialPathToContainer";

        var parameters = new DynamicParameters();

        parameters.Add("@newPartialPathToContainer", newPartialPathToContainer);
        parameters.Add("@oldPartialPathToContainer", oldPartialPathToContainer);

        return dbTransaction.Connection.Execute(query, parameters, dbTransaction);
    }

    public int DeleteZeroRefCountChunksWithPartialPathToContainerEqualTo(string partialPathToContainer,  bool ignoreRefCount = false)
    {
        var query = @"DELETE FROM Blob
WHERE PartialPathToContainer = @partialPathToContainer";

        // With ignoreRefCount, every chunk row of the container is deleted, referenced or not.
        if (!ignoreRefCount)
        {
            query += " AND RefCount = 0";
        }
        
        var parameters = new DynamicParameters();

        parameters.Add("@partialPathToContainer", partialPathToContainer);

        using var connection = CreateConnection();
        return connection.Execute(query, parameters);
    }

    /// <summary>
    /// ANDs together the filters that are not null. Passing both gives "WHERE ExternalKey IN @...
    /// AND DeleteTime &gt; @...", and passing neither updates every TopKey row. A null
    /// newDeleteDate clears the time.
    /// </summary>
    public int SetTopKeyDeleteTime(Guid[]? blobStoreFileIdsFilter, DateTime? greaterThanDeleteDateFilter,
        DateTime? newDeleteDate)
    {
        var query = new StringBuilder(@"UPDATE TopKey SET DeleteTime = @newDeleteDate");

        if (blobStoreFileIdsFilter is not null || greaterThanDeleteDateFilter is not null)
        {
            // Rows with a NULL DeleteTime never satisfy "DeleteTime > x", so the date filter only
            // ever reaches rows that already have a delete time.
            string?[] filters = [
                blobStoreFileIdsFilter is not null ? "ExternalKey IN @blobStoreFileIdsFilter" : null,
                greaterThanDeleteDateFilter is not null ? "DeleteTime > @greaterThanDeleteDateFilter" : null
            ];
            
            query.Append(" WHERE ");
            query.Append(string.Join(" AND ", filters.Where(s => !string.IsNullOrEmpty(s))));
        }

        var parameters = new DynamicParameters();
        parameters.Add("@newDeleteDate", newDeleteDate is null? null : new DateTimeOffset(newDeleteDate.Value));

        if (blobStoreFileIdsFilter is not null)
        {
            // The Guids are converted to their bytes so that they match the blob-encoded
            // ExternalKey column.
            parameters.Add("@blobStoreFileIdsFilter",blobStoreFileIdsFilter.Select(g => g.ToByteArray()).ToArray());
        }

        if (greaterThanDeleteDateFilter is not null)
        {
            parameters.Add("@greaterThanDeleteDateFilter", new DateTimeOffset(greaterThanDeleteDateFilter.Value));
        }
        
        
        using var connection = CreateConnection();
        return connection.Execute(query.ToString(), parameters);
    }

    public int DeleteTopKeys(DateTime lessEqualDeleteTimeFilter)
    {
        // Rows whose DeleteTime is NULL never compare as less or equal, so they are kept.
        var query = @"DELETE FROM TopKey
WHERE DeleteTime <= @lessEqualDeleteTimeFilter";

        var parameters = new DynamicParameters();
        parameters.Add("@lessEqualDeleteTimeFilter", new DateTimeOffset(lessEqualDeleteTimeFilter));

        using var connection = CreateConnection();
        return connection.Execute(query, parameters);
    }

    /// <summary>
    /// Returns 0 or 1, since ExternalKey is the primary key.
    /// </summary>
    public int DeleteTopKey(Guid blobStoreId, IDbTransaction? transaction = null)
    {
        var query = @"DELETE FROM TopKey
WHERE ExternalKey = @ExternalKey";

        var parameters = new DynamicParameters();
        parameters.Add("@ExternalKey", blobStoreId.ToByteArray());

        var connection = transaction?.Connection ?? CreateConnection();

        var changes = connection.Execute(query, parameters, transaction);

        if (transaction is null)
        {
            connection.Dispose();
        }

        return changes;
    }
    /// <summary>
    /// Only moves delete times earlier. With newDeleteTime today, a chunk due tomorrow or with no
    /// time becomes due today, and one due yesterday keeps yesterday.
    /// </summary>
    public int SetDeleteTimeOfZeroRefCountChunks(DateTime newDeleteTime)
    {
        const string query = @"UPDATE Blob
SET DeleteTime = @newDeleteTime
WHERE RefCount = 0
AND (DeleteTime IS NULL OR DeleteTime > @newDeleteTime)";

        var parameters = new DynamicParameters();
        parameters.Add("@newDeleteTime", new DateTimeOffset(newDeleteTime));

        using var connection = CreateConnection();
        return connection.Execute(query, parameters);
    }

    /// <summary>
    /// Lists every container path that has any chunk row, including containers whose chunks are all
    /// unreferenced.
    /// </summary>
    public HashSet<string> GetDistinctBlobsPartialPathToContainers()
    {
        const string query = @"SELECT DISTINCT PartialPathToContainer
FROM Blob;";

        using var connection = CreateConnection();
        return connection.Query<string>(query).ToHashSet();
    }
}
