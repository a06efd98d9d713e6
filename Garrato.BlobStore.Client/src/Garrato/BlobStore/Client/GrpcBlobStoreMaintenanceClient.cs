using System.Runtime.CompilerServices;
using Garrato.BlobStore.Grpc;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace Garrato.BlobStore.Client;

/// <summary>
/// Client of the blob store maintenance service. Top keys travel as the bytes of their Guid; the
/// cleanup lock calls return whether the lock is held afterwards.
/// </summary>
public sealed class GrpcBlobStoreMaintenanceClient(BlobStoreMaintenance.BlobStoreMaintenanceClient client)
{
    public async IAsyncEnumerable<Guid> GetAllTopKeyExternalKeysAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var call = client.GetAllTopKeyInformation(new Empty(), cancellationToken: cancellationToken);

        await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken))
        {
            yield return new Guid(response.ExternalKey.ToByteArray());
        }
    }

    public async Task<int> SetNonMaintenanceChunksRefCountToAsync(int newRefCount, CancellationToken cancellationToken = default) =>
        (await client.SetNonMaintenanceChunksRefCountToAsync(new SetNonMaintenanceChunksRefCountToRequest { NewRefcount = newRefCount },
            cancellationToken: cancellationToken)).UpdateCount;

    public async Task IncrementTopLevelChunksRefCountAsync(Guid topKeyExternalKey, int changeAmount, CancellationToken cancellationToken = default) =>
        await client.IncrementTopLevelChunksRefCountAsync(new IncrementTopLevelChunksRefCountRequest
        {
            ExternalKey = ByteString.CopyFrom(topKeyExternalKey.ToByteArray()),
            ChangeAmount = changeAmount
        }, cancellationToken: cancellationToken);

    public async Task<int> UpdateMaintenanceChunkRefCountBackToNormalAsync(int maintenanceChunkRefCount, CancellationToken cancellationToken = default) =>
        (await client.UpdateMaintenanceChunkRefCountBackToNormalAsync(
            new UpdateMaintenanceChunkRefCountBackToNormalRequest { MaintenanceRefcount = maintenanceChunkRefCount },
            cancellationToken: cancellationToken)).UpdateCount;

    public async Task<int> DeleteMaintenanceChunkRefCountAsync(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken = default) =>
        (await client.DeleteMaintenanceChunkRefCountAsync(
            new DeleteMaintenanceChunkRefCountRequest { LessEqualDeleteTimeFilter = Time(lessEqualDeleteTimeFilter) },
            cancellationToken: cancellationToken)).UpdateCount;

    /// <summary>
    /// Without a filter the service removes what is due now.
    /// </summary>
    public async Task<int> RemoveZeroRefCountChunksAsync(bool force, DateTime? lessEqualDeleteTimeFilter = null, CancellationToken cancellationToken = default) =>
        (await client.RemoveZeroRefCountChunksAsync(RemoveMessage(force, lessEqualDeleteTimeFilter), cancellationToken: cancellationToken)).UpdateCount;

    public async Task<int> RemoveOneContainerWithZeroRefCountChunks(bool force, DateTime? lessEqualDeleteTimeFilter = null, CancellationToken cancellationToken = default) =>
        (await client.RemoveOneContainerWithZeroRefCountChunksAsync(RemoveMessage(force, lessEqualDeleteTimeFilter), cancellationToken: cancellationToken)).UpdateCount;

    /// <summary>
    /// A null filter or date is sent as "not given".
    /// </summary>
    public async Task<int> SetTopKeyDeleteTimeAsync(Guid[]? blobStoreFileIdsFilter, DateTime? greaterThanDeleteDateFilter, DateTime? newDeleteDate,
        CancellationToken cancellationToken = default)
    {
        var ids = new NullableBytesList { IsNull = blobStoreFileIdsFilter is null };
        if (blobStoreFileIdsFilter is not null)
            ids.Value.AddRange(blobStoreFileIdsFilter.Select(id => ByteString.CopyFrom(id.ToByteArray())));

        var request = new SetTopKeyDeleteTimeRequest
        {
            Filter = new TopKeyFilter { BlobStoreFileIds = ids, GreaterThanDeleteDate = NullableTime(greaterThanDeleteDateFilter) },
            NewDeleteDate = NullableTime(newDeleteDate)
        };

        return (await client.SetTopKeyDeleteTimeAsync(request, cancellationToken: cancellationToken)).UpdateCount;
    }

    public async Task<int> DeleteTopKeysAsync(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken = default) =>
        (await client.DeleteTopKeysAsync(new DeleteTopKeysRequest { LessEqualDeleteTimeFilter = Time(lessEqualDeleteTimeFilter) },
            cancellationToken: cancellationToken)).UpdateCount;

    public async Task<int> SetDeleteTimeOfZeroRefCountChunksAsync(DateTime newDeleteTime, CancellationToken cancellationToken = default) =>
        (await client.SetDeleteTimeOfZeroRefCountChunksAsync(new SetDeleteTimeOfZeroRefCountChunksRequest { NewDeleteTime = Time(newDeleteTime) },
            cancellationToken: cancellationToken)).UpdateCount;

    public async Task<int> RemoveUnusedBlobFilesAsync(CancellationToken cancellationToken = default) =>
        (await client.RemoveUnusedBlobFilesAsync(new Empty(), cancellationToken: cancellationToken)).AmountOfFiles;

    public async Task<bool> CleanupLockAcquireAsync(CancellationToken cancellationToken = default) =>
        (await client.CleanupLockAcquireAsync(new Empty(), cancellationToken: cancellationToken)).IsLocked;

    public async Task<bool> CleanupLockReleaseAsync(CancellationToken cancellationToken = default) =>
        (await client.CleanupLockReleaseAsync(new Empty(), cancellationToken: cancellationToken)).IsLocked;

    public async Task<bool> CleanupLockCheckAsync(CancellationToken cancellationToken = default) =>
        (await client.CleanupLockCheckAsync(new Empty(), cancellationToken: cancellationToken)).IsLocked;

    private static RemoveZeroRefCountChunksMessage RemoveMessage(bool force, DateTime? lessEqualDeleteTimeFilter) =>
        new() { Force = force, LessEqualDeleteTimeFilter = lessEqualDeleteTimeFilter is null ? null : Time(lessEqualDeleteTimeFilter.Value) };

    private static NullableTimestamp NullableTime(DateTime? value) =>
        value is null ? new NullableTimestamp { IsNull = true } : new NullableTimestamp { Value = Time(value.Value) };

    private static Timestamp Time(DateTime value) => Timestamp.FromDateTime(value.ToUniversalTime());
}
