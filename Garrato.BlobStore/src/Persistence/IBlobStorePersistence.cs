using System.Data;

using OneOf;

namespace Garrato.BlobStore.Persistence;

/// <summary>
/// Abstracts persistent store operations without dependencies to the persistent store implementation.<br/>
/// Implementing classes are responsible for chunking and de-chunking inputs into and from byte chunks.
/// </summary>
public interface IBlobStorePersistence
{
    /// <summary>
    /// Store chunks of a hash tree.
    /// </summary>
    /// <param name="chunks">chunks to store</param>
    /// <param name="increaseRefCount">should the storage option handle reference counting or not</param>
    /// <param name="verify">should the implementation verify hashing before storing chunks</param>
    /// <param name="cancellationToken">cancellation token to cancel operation</param>
    /// <param name="transaction">transaction to use if any</param>
    Task StoreChunks(IEnumerable<ByteChunk> chunks,
        bool increaseRefCount,
        bool verify,
        CancellationToken cancellationToken,
        IDbTransaction? transaction = null);

    /// <summary>
    /// Store a single chunk of a hash tree.
    /// </summary>
    /// <param name="hash">hash to store</param>
    /// <param name="data">data to store</param>
    /// <param name="length">length of the data</param>
    /// <param name="increaseRefCount">should the storage option handle reference counting or not</param>
    Task StoreChunkAsync(string hash,
                         ReadOnlyMemory<byte> data,
                         long length,
                         bool increaseRefCount,
                         CancellationToken cancellationToken);

    /// <summary>
    /// Check if the provided chunk hashes is already present in the storage.
    /// </summary>
    /// <param name="hashes">hashes to check</param>
    /// <param name="verify">verifies hash of data found</param>
    IAsyncEnumerable<string> ChunkExistsAsync(HashSet<string> hashes, bool verify, CancellationToken cancellationToken);

    /// <summary>
    /// Fetch a single chunk referenced by it's hash code
    /// </summary>
    /// <exception cref="ChunkNotFoundException">if chunk was not found</exception>
    Task<ByteChunk> FetchChunk(string hash, CancellationToken cancellationToken, short level = 0);

    /// <summary>
    /// Fetches provided chunks as a steam of chunks.
    /// </summary>
    /// <param name="chunks">chunks to fetch</param>
    IAsyncEnumerable<ByteChunk> FetchChunks(IEnumerable<string> chunks, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores top key for a blob store file.
    /// </summary>
    /// <param name="topHashId">blob store id to store this top key entry as</param>
    /// <param name="level">level of the top hash</param>
    /// <param name="hash">top hash of the hash tree</param>
    /// <param name="totalLength">total byte length of the data stored in this file</param>
    Task StoreTopHashAsync(Guid topHashId, short level, string hash, long totalLength, IDbTransaction? transaction = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the chunk information for all chunks recursively starting with the blob top key.
    /// If blob doesn't exist returns a <see cref="OneOf.Types.NotFound"/>.
    /// </summary>
    Task<OneOf<BlobInformation, OneOf.Types.NotFound>> GetBlobInformationAsync(Guid blobStoreId, CancellationToken cancellationToken);

    /// <summary>
    /// Gets detailed information about a chunk.
    /// </summary>
    Task<ChunkInfo?[]> GetChunkInformationAsync(IEnumerable<string> hashes, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adjusts the chunk reference counts by given amount.
    /// </summary>
    Task AdjustRefCountAsync(IAsyncEnumerable<string> hashes,
                             short count,
                             IDbTransaction? transaction = null,
                             CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete a chunk
    /// </summary>
    void DeleteChunk(string hash);

    /// <summary>
    /// Delete all chunks inside a chunk container
    /// stored in blob files.
    /// </summary>
    Task DeleteChunkContainerAsync(string hashOfHash, CancellationToken cancellationToken = default);
    /// <summary>
    /// Gets all top keys for all blobstorefiles
    /// </summary>
    IAsyncEnumerable<TopKeyExternalKey> GetAllTopKeyInformationAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Consistently sets ref count of all chunks to specified amount.
    /// </summary>
    /// <param name="refCount">amount of decimals to set chunk Reference count to</param>
    /// <returns>count of documents effected</returns>
    Task<int> SetNonMaintenanceChunksRefCountToAsync(int refCount, CancellationToken cancellationToken);
    /// <example>
    /// await IncrementMaintenanceChunksRefCountByAsync([hash1, hash2, hash3], 10);
    /// </example>
    Task<int> IncrementMaintenanceChunksRefCountByAsync(IAsyncEnumerable<IEnumerable<string>> hashes, int changeAmount, CancellationToken cancellationToken);
    /// <param name="maintenanceChunkRefCount">the amount of decimals that the maintenance</param>
    Task<int> UpdateMaintenanceChunkRefCountBackToNormalAsync(int maintenanceChunkRefCount, CancellationToken cancellationToken);
    /// <summary>
    /// Removes chunks left at a maintenance ref count whose deletetime &lt;= lessEqualDeleteTimeFilter
    /// </summary>
    /// <returns>amount of documents effected</returns>
    Task<int> DeleteMaintenanceChunkRefCountAsync(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken);
    /// <summary>
    /// Removes chunk that has the target of refcount &lt;= 0 &amp;&amp; deletetime &lt;= force ? DateTime.Now : lessEqualDeleteTimeFilter
    /// </summary>
    /// <example>
    /// await RemoveZeroRefCountChunksAsync(false, 10 minutes ago, cancellationToken);
    /// </example>
    /// <returns>amount of documents effected</returns>
    Task<int> RemoveZeroRefCountChunksAsync(bool force, DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken);
    /// <summary>
    /// Removes chunk container that has the target of refcount &lt;= 0 &amp;&amp; deletetime &lt;= force ? DateTime.Now : lessEqualDeleteTimeFilter
    /// </summary>
    /// <example>
    /// await RemoveZeroRefCountChunksAsync(false, 10 minutes ago, cancellationToken);
    /// </example>
    /// <returns>amount of documents effected</returns>
    Task<int> RemoveOneContainerWithZeroRefCountChunksAsync(bool force, DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken);
    /// <summary>
    /// Consistently sets all chunks deletetime value to specified amount.
    /// </summary>
    /// <param name="newDeleteTime">delete time to set</param>
    /// <returns>amount of documents effected</returns>
    Task<int> SetDeleteTimeOfZeroRefCountChunksAsync(DateTime newDeleteTime, CancellationToken cancellationToken);
    /// <summary>
    /// Removes documents in blobstore-files collection that now don't have any files to reference.
    /// </summary>
    /// <returns>amount of documents affected</returns>
    Task<int> RemoveUnusedBlobFilesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Sets top key(s) delete time
    /// </summary>
    /// <param name="blobStoreFileIdsFilter">the top key ids to set delete time to</param>
    /// <param name="greaterThanDeleteDateFilter">optional parameter to specify where deletetime should be removed</param>
    /// <param name="newDeleteDate">optional if null; removes delete time aka delete date</param>
    /// <returns>amount of documents affected</returns>
    Task<int> SetTopKeyDeleteTimeAsync(Guid[] blobStoreFileIdsFilter, DateTime? greaterThanDeleteDateFilter, DateTime? newDeleteDate, CancellationToken cancellationToken);
    /// <summary>
    /// Permanently deletes top key(s) with given specification
    /// </summary>
    /// <param name="blobStoreId">id of the blob store top key to delete</param>
    /// <returns>amount of documents affected</returns>
    Task<int> DeleteTopKeyAsync(Guid blobStoreId, IDbTransaction? transaction = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Permanently deletes all top keys with given specification
    /// </summary>
    /// <param name="lessEqualDeleteTimeFilter">All blobs that has a delete time &lt;= <c>lessEqualDeleteTimeFilter</c>
    /// will be deleted</param>
    /// <returns>amount of documents affected</returns>
    Task<int> DeleteTopKeysAsync(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken);

    IAsyncEnumerable<BlobInfoEx> ListBlobs(int count, CancellationToken cancellationToken = default);

    /// <summary>
    /// May return null when the store offers no transactions; the other methods accept a null
    /// transaction for that case.
    /// </summary>
    Task<IDbTransaction?> BeginTransaction(CancellationToken cancellationToken = default);

    Task CommitTransaction(IDbTransaction transaction, CancellationToken cancellationToken = default);

    Task RollbackTransaction(IDbTransaction transaction, CancellationToken cancellationToken = default);
}
