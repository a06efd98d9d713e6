/*
 * Defines the SQLite persistence contract for chunk locations, reference counts, top keys, cleanup
 * of unreferenced chunks and transactions. SqliteModels holds the row shapes the provider returns.
 * Chunks are looked up by hash and described by container path, position, stored length and plain
 * length. Several writes accept an IDbTransaction from BeginTransaction, so a caller can group
 * them and then call CommitTransaction or RollbackTransaction.
 */
using Garrato.BlobStore.Persistence;
using OneOf;
using OneOf.Types;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Garrato.BlobStore.Persistence.Sqlite.Providers;

public static class SqliteModels
{
    public record BlobInfoDto(byte[] ExternalKey, string BlobKey, long BlobLevel, string CreateTime, string LastAccessTime, string? DeleteTime, long AssumedLength);
    /// <summary>
    /// Extends the persistence ChunkInfo with RefCount; Hash, Length and StoreLength are passed
    /// straight to the base record.
    /// </summary>
    public record ChunkInfo(string Hash, long Length,  long StoreLength, long RefCount) : Persistence.ChunkInfo(Hash, Length, StoreLength);
}

public interface ISqliteProvider
{
    SqliteModels.BlobInfoDto[] ListBlobs(int count);
    /// <summary>
    /// A miss comes back as NotFound instead of null, so callers must handle both cases of the
    /// OneOf.
    /// </summary>
    OneOf<ChunkPositionDto, NotFound> GetChunkLocation(string hash);
    IAsyncEnumerable<ChunkPositionDto> GetChunkLocationsAsync(IEnumerable<string> hash, CancellationToken cancellationToken);
    OneOf<TopKeyInformationDto, NotFound> FetchTopKey(Guid BlobStoreId);
    /// <summary>
    /// Unlike most writes here, the transaction is required, and increaseRefCount selects whether
    /// the reference count is raised.
    /// </summary>
    void StoreChunk(string hash, string path, long position, long storeLength, long plainLength, bool increaseRefCount, IDbTransaction transaction);
    bool ReplaceChunkLocation(string hash, string path, long position, long storeLength, long plainLength);
    void DeleteChunk(string hash);
    void StoreTopKey(Guid topHashId, string hash, short level, long totalLength, IDbTransaction? transaction = null);
    /// <summary>
    /// A single count is applied to every hash in the array.
    /// </summary>
    void AdjustRefCount(string[] hashes, int count, IDbTransaction? transaction = null);
    string[] CheckChunkExistence(string[] hashes);
    Persistence.ChunkInfo[] FetchChunkInformation(ImmutableArray<string> commandsHashes);
    Task InitializeDatabase();
    TopKeyInformationDto[] FetchAllTopKey();
    int SetNonMaintenanceChunksRefCountTo(int refCount);
    int IncrementMaintenanceChunksRefCountBy(IEnumerable<string> blobKeys, int changeAmount);
    int UpdateMaintenanceChunkRefCountBackToNormal(int maintenanceChunkRefCount);
    int DeleteMaintenanceChunkRefCount(DateTime lessEqualDeleteTimeFilter);
    /// <summary>
    /// limitToContainerCount is optional; when null, no container limit is passed.
    /// </summary>
    ChunkPositionDto[] GetZeroRefCountExpiredDeleteTimeChunks(bool ignoreExpiration, DateTimeOffset lessEqualDeleteTimeFilter, int? limitToContainerCount = null);
    IDbTransaction BeginTransaction();
    void CommitTransaction(IDbTransaction dbTransaction);
    void RollbackTransaction(IDbTransaction dbTransaction);
    /// <summary>
    /// The transaction comes first; the filters name one container path and an offset range bounded
    /// by greater-or-equal and smaller-than values.
    /// </summary>
    int DecreaseChunkOffset(IDbTransaction dbTransaction, string wherePartialPathToContainer, long whereOffsetGreaterEqualThan, long whereOffsetSmallerThan, int decreaseOffsetBy);
    int UpdateChunkPartialPathToContainer(IDbTransaction dbTransaction, string oldPartialPathToContainer, string newPartialPathToContainer);
    int DeleteZeroRefCountChunksWithPartialPathToContainerEqualTo(string partialPathToContainer, bool ignoreRefCount = false);
    int SetTopKeyDeleteTime(Guid[] blobStoreFileIdFilter, DateTime? greaterThanDeleteDateFilter, DateTime? newDeleteDate);
    int DeleteTopKey(Guid blobStoreId, IDbTransaction? transaction = null);
    int DeleteTopKeys(DateTime lessEqualDeleteTimeFilter);
    /// <summary>
    /// The input is a HashSet, so each hash is checked at most once and results stream back
    /// asynchronously.
    /// </summary>
    IAsyncEnumerable<string> CheckChunkExistenceAsync(HashSet<string> hashes);
    int SetDeleteTimeOfZeroRefCountChunks(DateTime lessEqualDeleteTimeFilter);
    HashSet<string> GetDistinctBlobsPartialPathToContainers();
    SqliteModels.ChunkInfo GetChunkInformation(string hash);
    /// <summary>
    /// Takes the same record shape that GetChunkInformation returns, including RefCount.
    /// </summary>
    void SetChunkInformation(SqliteModels.ChunkInfo chunkInformation);
}
