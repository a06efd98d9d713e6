/*
 * Defines immutable records that carry the parameters for chunk storage, existence checks,
 * reference-count changes, top-key records, maintenance cleanup and explicit database
 * transactions. The records hold only data and contain no logic. Several of them carry an
 * IDbTransaction, so the operation can run inside a transaction that is already open.
 * CommitTransaction and RollbackTransaction take that same transaction object back.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;

namespace Garrato.BlobStore.Persistence.Sqlite.Actors;

/// <summary>
/// Plain container class. Each nested record is a separate message type and is compared by value,
/// as records are.
/// </summary>
public sealed class Commands {
	public sealed record ListBlobs(int Count);

	public sealed record StoreChunk(
		string Hash,
		long Length,
		ReadOnlyMemory<byte> Data,
		bool IncreaseRefCount,
		bool Verify,
		IDbTransaction Transaction
	);

	public sealed record DeleteChunk(string Hash);

	public sealed record FetchedChunk(string Hash, MemoryBuffer Data, int PlainLength);

	public sealed record CheckChunkExistence(string[] Hashes);

	public sealed record CheckChunkExistenceResult(string[] Hashes);

	public sealed record StoreTopHash(
		Guid TopHashId,
		short Level,
		string Hash,
		long TotalLength,
		IDbTransaction transaction
	);

	public sealed record TopKeyNotFound;

	public sealed record BlobInformation(
		Guid BlobStoreId,
		string BlobKey,
		short BlobLevel,
		DateTimeOffset CreateTime,
		DateTimeOffset LastAccessTime,
		DateTimeOffset? DeleteTime,
		long? AssumedLength
	);

	/// <summary>
	/// Transaction defaults to null here and in DeleteTopKey, so callers that are not in a
	/// transaction can leave it out.
	/// </summary>
	public sealed record AdjustRefCount(
		string[] Hashes,
		short Count,
		IDbTransaction? Transaction = null
	);

	public sealed record FetchChunkInformation(ImmutableArray<string> Hashes);

	public sealed record FetchAllTopKeyInformation;

	public sealed record SetNonMaintenanceChunksRefCountTo(int RefCount);

	public sealed record IncrementMaintenanceChunksRefCountBy(
		IEnumerable<string> BlobKeys,
		int ChangeAmount
	);

	public sealed record UpdateMaintenanceChunkRefCountBackToNormal(int MaintenanceChunkRefCount);

	public sealed record DeleteMaintenanceChunkRefCount(DateTime LessEqualDeleteTimeFilter);

	public sealed record RemoveZeroRefCountChunks(
		bool Force,
		DateTime LessEqualDeleteTimeFilter
	);

	/// <summary>
	/// This record has the same fields as RemoveZeroRefCountChunks, so only the record type tells
	/// the two requests apart.
	/// </summary>
	public sealed record RemoveOneContainerWithZeroRefCountChunks(
		bool Force,
		DateTime LessEqualDeleteTimeFilter
	);

	/// <summary>
	/// Both filters and the new date are nullable, so a caller may leave any of them unset.
	/// </summary>
	public sealed record SetTopKeyDeleteTime(
		Guid[]? BlobStoreFileIdsFilter,
		DateTime? GreaterThanDeleteDateFilter,
		DateTime? NewDeleteDate
	);

	public sealed record DeleteTopKey(Guid BlobStoreId, IDbTransaction? Transaction = null);

	public sealed record DeleteTopKeys(DateTime LessEqualDeleteTimeFilter);

	public sealed record SetDeleteTimeOfZeroRefCountChunks(DateTime newDeleteTime);

	public sealed record RemoveUnusedBlobFiles;

	public sealed record BeginTransaction;

	public sealed record CommitTransaction(IDbTransaction Transaction);

	public sealed record RollbackTransaction(IDbTransaction Transaction);

	public sealed record GetActiveContainerFilePaths;
}
