/*
 * Exposes blob-store maintenance operations over gRPC, mostly by turning protobuf requests into
 * calls on the persistence layer and wrapping the returned count in a response. Every maintenance
 * call except the three cleanup-lock calls has the same shape: a cancellation source linked to the
 * client's call token and the lock service's token, a registration that also cancels it when the
 * host starts stopping, an up-front refusal while the cleanup lock is held, and a catch that turns
 * cancellation under a held lock into a gRPC Cancelled status. The three lock calls let a client
 * acquire, release or query that shared lock, which in turn gates every other call. Incrementing
 * top-level refcounts also runs an Akka stream over a blob's chunk hashes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Akka.Event;
using Akka.Streams;
using Akka.Streams.Dsl;
using Garrato.BlobStore.Client.Service.Services;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Grpc;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Streams;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OneOf;
using static Garrato.BlobStore.Grpc.BlobStoreMaintenance;
using Empty = Google.Protobuf.WellKnownTypes.Empty;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;

namespace Garrato.BlobStore.Client.Service.Grpc;

/// <summary>
/// gRPC service implementation whose handlers share one cleanup lock service, so a lock acquired
/// through one call affects requests running on other calls.
/// </summary>
public sealed class BlobStoreMaintenanceGrpcServer : BlobStoreMaintenanceBase
{
    private readonly Akka.Actor.ActorSystem _actorSystem;
    private readonly IBlobStorePersistence _blobStorePersistence;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    /// <summary>
    /// Shared gate for all maintenance handlers: its token feeds each handler's linked cancellation
    /// source, and its IsLocked flag is read both before work starts and in each catch filter.
    /// </summary>
    private readonly ICleanupLockService _cleanupLockService;
    private readonly ILogger<BlobStoreMaintenanceGrpcServer> _logger;

    public BlobStoreMaintenanceGrpcServer(
        Akka.Actor.ActorSystem actorSystem,
        IBlobStorePersistence blobStorePersistence,
        IHostApplicationLifetime hostApplicationLifetime,
        ICleanupLockService cleanupLockService,
        ILogger<BlobStoreMaintenanceGrpcServer> logger)
    {
        _actorSystem = actorSystem;
        _blobStorePersistence = blobStorePersistence;
        _hostApplicationLifetime = hostApplicationLifetime;
        _cleanupLockService = cleanupLockService;
        _logger = logger;
    }

    public override async Task<UpdateResponse> SetNonMaintenanceChunksRefCountTo(SetNonMaintenanceChunksRefCountToRequest request, ServerCallContext context)
    {
        // The linked source cancels if either the client abandons the call or the lock service
        // signals its token, and cts.Token is what gets passed down to persistence.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _cleanupLockService.CancellationToken);
        // Shutdown is added through a registration rather than linking, so stopping the host
        // cancels in-flight work too. Declared after cts, it is disposed first, and async disposal
        // waits for a running callback, so the callback never touches an already disposed source.
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
        try
        {
            // Reads IsLocked directly, so a request that arrives while the lock is held is refused
            // before any persistence work, independent of whether the lock token has already
            // fired.
            ThrowOperationCanceledExceptionOnCleanupLock();

            _logger.LogDebug("{OperationName} request received", nameof(SetNonMaintenanceChunksRefCountTo));

            var result = await _blobStorePersistence.SetNonMaintenanceChunksRefCountToAsync(request.NewRefcount, cts.Token);

            return new UpdateResponse { UpdateCount = result };
        }
        catch (OperationCanceledException) when (_cleanupLockService.IsLocked)
        {
            // Only reached when IsLocked is true at catch time; cancellations caused by the client
            // or by shutdown fail the filter and propagate unchanged. The early throw from the
            // lock check also lands here, since the lock is held then.
            _logger.LogDebug("{OperationName} request cancelled due to cleanup lock", nameof(SetNonMaintenanceChunksRefCountTo));

            throw new RpcException(new Status(StatusCode.Cancelled, "SetNonMaintenanceChunksRefCountTo cancelled due to cleanup lock being acquired"));
        }
    }

    public override async Task GetAllTopKeyInformation(Empty request, IServerStreamWriter<GetAllTopKeyInformationResponse> responseStream, ServerCallContext context)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _cleanupLockService.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
        try
        {
            ThrowOperationCanceledExceptionOnCleanupLock();

            _logger.LogDebug("{OperationName} request received", nameof(GetAllTopKeyInformation));

            // Results are streamed item by item as persistence yields them, so cancellation
            // mid-stream stops both the enumeration and further writes; each key's bytes are
            // copied into a new ByteString.
            await foreach (var item in _blobStorePersistence.GetAllTopKeyInformationAsync(cts.Token))
            {
                await responseStream.WriteAsync(new GetAllTopKeyInformationResponse
                {
                    ExternalKey = Google.Protobuf.ByteString.CopyFrom(item.ExternalKey),
                });
            }
        }
        catch (OperationCanceledException) when (_cleanupLockService.IsLocked)
        {
            _logger.LogDebug("{OperationName} request cancelled due to cleanup lock", nameof(GetAllTopKeyInformation));

            throw new RpcException(new Status(StatusCode.Cancelled, "GetAllTopKeyInformation cancelled due to cleanup lock being acquired"));
        }
    }

    public override async Task<Empty> IncrementTopLevelChunksRefCount(IncrementTopLevelChunksRefCountRequest request, ServerCallContext context)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _cleanupLockService.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
        try
        {
            ThrowOperationCanceledExceptionOnCleanupLock();

            _logger.LogDebug("{OperationName} request received", nameof(IncrementTopLevelChunksRefCount));

            // The key travels as raw bytes; the Guid constructor needs exactly 16 bytes and throws
            // ArgumentException for any other length, which is not caught here.
            var externalKey = new Guid(request.ExternalKey.ToByteArray());
            await IncrementTopLevelChunksRefCount(externalKey, cts.Token);
        }
        catch (OperationCanceledException) when (_cleanupLockService.IsLocked)
        {
            _logger.LogDebug("{OperationName} request cancelled due to cleanup lock", nameof(IncrementTopLevelChunksRefCount));

            throw new RpcException(new Status(StatusCode.Cancelled, "IncrementTopLevelChunksRefCount cancelled due to cleanup lock being acquired"));
        }

        return new Empty();
    }

    /// <summary>
    /// Adds one reference to every chunk reachable from a top key. The key is looked up first; if
    /// found, its root chunk is expanded into all hashes and those are fed to a single refcount
    /// adjustment.
    /// </summary>
    private async Task IncrementTopLevelChunksRefCount(Guid topKeyExternalKey, CancellationToken cancellationToken)
    {
        // A fresh provider per call is passed into the hash expansion, so nothing about it is
        // shared between requests.
        var encryptionProvider = new RijndaelEncryptionProvider();

        // OneOf forces both outcomes to be handled: the found branch returns the async work, the
        // NotFound branch throws TopKeyNotFoundException as Match calls it.
        OneOf<BlobInformation, OneOf.Types.NotFound> result = await _blobStorePersistence.GetBlobInformationAsync(topKeyExternalKey, cancellationToken);
        await result.Match(
            async blobInformation =>
            {
                // The stream starts from one element built from the blob's own hash and level;
                // RealiseAllHashes grows it from there.
                var root = Source.Single(new ChunkInformation(blobInformation.Hash, blobInformation.Level, -1));

                // Only builds the stream description; nothing runs until the materializer below
                // starts it.
                var hashes = root.RealiseAllHashes(blobInformation.Level, _blobStorePersistence, encryptionProvider, cancellationToken);
                // The materializer is scoped to the lambda, which stays alive until
                // AdjustRefCountAsync finishes, so the stream it runs is consumed fully before
                // disposal.
                using var materializer = _actorSystem.Materializer();
                var chunks = hashes.RunAsAsyncEnumerable(materializer);
                // The async enumerable is lazy, so chunks are pulled from the running stream as
                // persistence consumes them; each chunk contributes its HashOfHash and the delta
                // is 1.
                await _blobStorePersistence.AdjustRefCountAsync(chunks.Select(x => x.HashOfHash), 1, null, cancellationToken);
            },
            _ => throw new TopKeyNotFoundException(topKeyExternalKey));
    }

    public override async Task<UpdateResponse> UpdateMaintenanceChunkRefCountBackToNormal(UpdateMaintenanceChunkRefCountBackToNormalRequest request, ServerCallContext context)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _cleanupLockService.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
        try
        {
            ThrowOperationCanceledExceptionOnCleanupLock();

            _logger.LogDebug("{OperationName} request received", nameof(UpdateMaintenanceChunkRefCountBackToNormal));

            // The maintenance refcount value from the request is passed straight through, and the
            // persistence count is echoed back as UpdateCount.
            var result = await _blobStorePersistence.UpdateMaintenanceChunkRefCountBackToNormalAsync(request.MaintenanceRefcount, cts.Token);

            return new UpdateResponse { UpdateCount = result };
        }
        catch (OperationCanceledException) when (_cleanupLockService.IsLocked)
        {
            _logger.LogDebug("{OperationName} request cancelled due to cleanup lock", nameof(UpdateMaintenanceChunkRefCountBackToNormal));

            throw new RpcException(new Status(StatusCode.Cancelled, "UpdateMaintenanceChunkRefCountBackToNormal cancelled due to cleanup lock being acquired"));
        }
    }

    public override async Task<UpdateResponse> DeleteMaintenanceChunkRefCount(DeleteMaintenanceChunkRefCountRequest request, ServerCallContext context)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _cleanupLockService.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
        try
        {
            ThrowOperationCanceledExceptionOnCleanupLock();

            _logger.LogDebug("{OperationName} request received", nameof(DeleteMaintenanceChunkRefCount));

            // ToDateTimeOffset has offset zero, so .DateTime gives the UTC clock value with Kind
            // Unspecified; the same conversion is used by every date filter in this class.
            var result = await _blobStorePersistence.DeleteMaintenanceChunkRefCountAsync(
                request.LessEqualDeleteTimeFilter.ToDateTimeOffset().DateTime,
                cts.Token);

            return new UpdateResponse { UpdateCount = result };
        }
        catch (OperationCanceledException) when (_cleanupLockService.IsLocked)
        {
            _logger.LogDebug("{OperationName} request cancelled due to cleanup lock", nameof(DeleteMaintenanceChunkRefCount));

            throw new RpcException(new Status(StatusCode.Cancelled, "DeleteMaintenanceChunkRefCount cancelled due to cleanup lock being acquired"));
        }
    }

    public override async Task<UpdateResponse> RemoveZeroRefCountChunks(RemoveZeroRefCountChunksMessage message, ServerCallContext context)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _cleanupLockService.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
        try
        {
            // A missing filter defaults to now. Timestamp.FromDateTime only accepts Kind Utc,
            // which UtcNow already has, so the default becomes "everything up to this moment".
            // Setting it on the message means the later conversion reads the same value.
            message.LessEqualDeleteTimeFilter ??= Timestamp.FromDateTime(DateTime.UtcNow.ToUniversalTime());

            ThrowOperationCanceledExceptionOnCleanupLock();

            _logger.LogDebug("{OperationName} request received", nameof(RemoveZeroRefCountChunks));

            var result = await _blobStorePersistence.RemoveZeroRefCountChunksAsync(message.Force, message.LessEqualDeleteTimeFilter.ToDateTimeOffset().DateTime, cts.Token);

            return new UpdateResponse { UpdateCount = result };
        }
        catch (OperationCanceledException) when (_cleanupLockService.IsLocked)
        {
            _logger.LogDebug("{OperationName} request cancelled due to cleanup lock", nameof(RemoveZeroRefCountChunks));

            throw new RpcException(new Status(StatusCode.Cancelled, "RemoveZeroRefCountChunks cancelled due to cleanup lock being acquired"));
        }
    }

    public override async Task<UpdateResponse> RemoveOneContainerWithZeroRefCountChunks(RemoveZeroRefCountChunksMessage request, ServerCallContext context)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _cleanupLockService.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
        try
        {
            // Same default as RemoveZeroRefCountChunks: no filter means a cutoff of the current
            // UTC time.
            request.LessEqualDeleteTimeFilter ??= Timestamp.FromDateTime(DateTime.UtcNow.ToUniversalTime());

            ThrowOperationCanceledExceptionOnCleanupLock();

            var result = await _blobStorePersistence.RemoveOneContainerWithZeroRefCountChunksAsync(
                request.Force,
                request.LessEqualDeleteTimeFilter.ToDateTimeOffset().DateTime,
                cts.Token);

            return new UpdateResponse { UpdateCount = result };
        }
        catch (OperationCanceledException) when (_cleanupLockService.IsLocked)
        {
            _logger.LogDebug("{OperationName} request cancelled due to cleanup lock", nameof(RemoveOneContainerWithZeroRefCountChunks));

            throw new RpcException(new Status(StatusCode.Cancelled, "RemoveOneContainerWithZeroRefCountChunks cancelled due to cleanup lock being acquired"));
        }
    }

    public override async Task<UpdateResponse> SetTopKeyDeleteTime(SetTopKeyDeleteTimeRequest request, ServerCallContext context)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _cleanupLockService.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
        try
        {
            ThrowOperationCanceledExceptionOnCleanupLock();

            _logger.LogDebug("{OperationName} request received", nameof(SetTopKeyDeleteTime));

            // Each optional field is mapped to null when absent, so persistence receives null
            // rather than an empty array or a default date. For example, two 16-byte ids become a
            // Guid array of length two.
            Guid[]? blobStoreFileIds = request.Filter.BlobStoreFileIds.IsNull
                ? null
                : [.. request.Filter.BlobStoreFileIds.Value.Select(b => new Guid(b.ToByteArray()))];

            // Converted the same way as the other date filters, but kept nullable so an absent
            // filter stays distinguishable from any real date.
            DateTime? greaterThanDeleteDateFilter = request.Filter.GreaterThanDeleteDate.IsNull
                ? null
                : request.Filter.GreaterThanDeleteDate.Value.ToDateTimeOffset().DateTime;

            // An absent new delete date is passed as null rather than replaced with a default.
            DateTime? newDeleteDate = request.NewDeleteDate.IsNull
                ? null
                : request.NewDeleteDate.Value.ToDateTimeOffset().DateTime;

            // All three optional values are handed over together and the single resulting count is
            // returned.
            var result = await _blobStorePersistence.SetTopKeyDeleteTimeAsync(
                blobStoreFileIds,
                greaterThanDeleteDateFilter,
                newDeleteDate,
                cts.Token);

            return new UpdateResponse { UpdateCount = result };
        }
        catch (OperationCanceledException) when (_cleanupLockService.IsLocked)
        {
            _logger.LogDebug("{OperationName} request cancelled due to cleanup lock", nameof(SetTopKeyDeleteTime));

            throw new RpcException(new Status(StatusCode.Cancelled, "SetTopKeyDeleteTime cancelled due to cleanup lock being acquired"));
        }
    }

    public override async Task<UpdateResponse> DeleteTopKeys(DeleteTopKeysRequest request, ServerCallContext context)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _cleanupLockService.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
        try
        {
            ThrowOperationCanceledExceptionOnCleanupLock();

            _logger.LogDebug("{OperationName} request received", nameof(DeleteTopKeys));

            var result = await _blobStorePersistence.DeleteTopKeysAsync(
                request.LessEqualDeleteTimeFilter.ToDateTimeOffset().DateTime,
                cts.Token);

            return new UpdateResponse { UpdateCount = result };
        }
        catch (OperationCanceledException) when (_cleanupLockService.IsLocked)
        {
            _logger.LogDebug("{OperationName} request cancelled due to cleanup lock", nameof(DeleteTopKeys));

            throw new RpcException(new Status(StatusCode.Cancelled, "DeleteTopKeys cancelled due to cleanup lock being acquired"));
        }
    }

    public override async Task<UpdateResponse> SetDeleteTimeOfZeroRefCountChunks(SetDeleteTimeOfZeroRefCountChunksRequest request, ServerCallContext context)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _cleanupLockService.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
        try
        {
            ThrowOperationCanceledExceptionOnCleanupLock();

            _logger.LogDebug("{OperationName} request received", nameof(SetDeleteTimeOfZeroRefCountChunks));

            var result = await _blobStorePersistence.SetDeleteTimeOfZeroRefCountChunksAsync(
                request.NewDeleteTime.ToDateTimeOffset().DateTime,
                cts.Token);

            return new UpdateResponse { UpdateCount = result };
        }
        catch (OperationCanceledException) when (_cleanupLockService.IsLocked)
        {
            _logger.LogDebug("{OperationName} request cancelled due to cleanup lock", nameof(SetDeleteTimeOfZeroRefCountChunks));

            throw new RpcException(new Status(StatusCode.Cancelled, "SetDeleteTimeOfZeroRefCountChunks cancelled due to cleanup lock being acquired"));
        }
    }

    /// <summary>
    /// Unlike the other handlers this reports a number of files, taken directly from
    /// RemoveUnusedBlobFilesAsync.
    /// </summary>
    public override async Task<AmountOfFilesResponse> RemoveUnusedBlobFiles(Empty request, ServerCallContext context)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _cleanupLockService.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
        try
        {
            ThrowOperationCanceledExceptionOnCleanupLock();

            _logger.LogDebug("{OperationName} request received", nameof(RemoveUnusedBlobFiles));

            var result = await _blobStorePersistence.RemoveUnusedBlobFilesAsync(cts.Token);
            return new AmountOfFilesResponse { AmountOfFiles = result };
        }
        catch (OperationCanceledException) when (_cleanupLockService.IsLocked)
        {
            _logger.LogDebug("{OperationName} request cancelled due to cleanup lock", nameof(RemoveUnusedBlobFiles));

            throw new RpcException(new Status(StatusCode.Cancelled, "RemoveUnusedBlobFiles cancelled due to cleanup lock being acquired"));
        }
    }

    /// <summary>
    /// Raises OperationCanceledException rather than an RpcException, so the early refusal flows
    /// through each handler's cancellation catch and produces the same Cancelled status as
    /// cancellation mid-operation.
    /// </summary>
    private void ThrowOperationCanceledExceptionOnCleanupLock()
    {
        if (_cleanupLockService.IsLocked)
        {
            throw new OperationCanceledException("CleanupLock locked");
        }
    }

    /// <summary>
    /// The response reflects IsLocked as read after the acquire completes, letting the caller
    /// confirm the state that other handlers will now see.
    /// </summary>
    public override async Task<CleanupLockResponse> CleanupLockAcquire(Empty request, ServerCallContext context)
    {
        await _cleanupLockService.AcquireLockAsync();

        return new CleanupLockResponse { IsLocked = _cleanupLockService.IsLocked };
    }

    /// <summary>
    /// As with acquire, the returned flag is read after the release call, so it shows the state in
    /// effect for subsequent maintenance requests.
    /// </summary>
    public override async Task<CleanupLockResponse> CleanupLockRelease(Empty request, ServerCallContext context)
    {
        await _cleanupLockService.ReleaseLockAsync();

        return new CleanupLockResponse { IsLocked = _cleanupLockService.IsLocked };
    }

    /// <summary>
    /// Reads the lock state without changing it and without touching any cancellation token.
    /// </summary>
    public override async Task<CleanupLockResponse> CleanupLockCheck(Empty request, ServerCallContext context)
    {
        return new CleanupLockResponse { IsLocked = _cleanupLockService.IsLocked };
    }
}
