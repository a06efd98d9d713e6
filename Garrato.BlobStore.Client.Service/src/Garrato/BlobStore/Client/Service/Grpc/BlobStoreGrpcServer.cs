/*
 * Serves the blob store's gRPC endpoints: it stores an uploaded byte stream as chunks, streams a
 * blob back, pushes a blob to or pulls it from the upstream store, deletes a blob, and reports a
 * blob's size and top hash. Every handler takes the cleanup lock from ICleanupLockService and
 * releases it in a finally block. Every handler also cancels its work when either the call's token
 * or host shutdown fires. A blob id resolves through persistence to a top hash and tree level, and
 * Akka Streams stages expand that into the chunk tree. In Store, bytes flow from the request
 * stream into a Pipe, through a Chunker, into a channel that feeds ChunkStoreRunner, which yields
 * the root hash and a deduplication report.
 */
using Akka.Streams;
using Akka.Streams.Dsl;
using Garrato.BlobStore.Client.Service.Services;
using Garrato.BlobStore.Configuration;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.DeDuplication;
using Garrato.BlobStore.Exceptions;
using Garrato.BlobStore.Grpc;
using Garrato.BlobStore.Grpc.Common;
using Garrato.BlobStore.Persistence;
using static Garrato.BlobStore.Proto.Sync.PushService;
using Garrato.BlobStore.Streams;
using LanvoTec.Services.DigitalPlaformClient;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OneOf;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Pipelines;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Garrato.BlobStore.Client.Service.Grpc;
/// <summary>
/// Implements the blob store gRPC service
/// </summary>
public sealed class BlobStoreGrpcServer(
    ActorMaterializer materializer,
    Garrato.BlobStore.Client.ISyncPullClient syncPullClient,
    IBlobStorePersistence blobStorePersistence,
    PushServiceClient pushClient,
    IHostApplicationLifetime hostApplicationLifetime,
    ILanvoTecClientService lanvoTecClientService,
    BlobStoreOptions blobStoreOptions,
    ICleanupLockService cleanupLockService,
    ILogger<BlobStoreGrpcServer> logger) : Garrato.BlobStore.Grpc.BlobStore.BlobStoreBase
{
    private readonly ActorMaterializer _materializer = materializer;
    private readonly Garrato.BlobStore.Client.ISyncPullClient _syncPullClient = syncPullClient;
    private readonly IBlobStorePersistence _blobStorePersistence = blobStorePersistence;
    private readonly PushServiceClient _pushClient = pushClient;
    private readonly IHostApplicationLifetime _hostApplicationLifetime = hostApplicationLifetime;
    private readonly ILanvoTecClientService _lanvoTecClientService = lanvoTecClientService;
    private readonly BlobStoreOptions _blobStoreOptions = blobStoreOptions;
    private readonly ICleanupLockService _cleanupLockService = cleanupLockService;
    private readonly ILogger<BlobStoreGrpcServer> _logger = logger;

    /// <summary>
    /// Recieve a stream of data to be stored in the blob store.
    /// </summary>
    public override async Task<StoreResponse> Store(IAsyncStreamReader<StoreRequest> requestStream, ServerCallContext context)
    {
        // The lock is taken before the try, so the finally block only runs once the lock is held;
        // the lock then covers the whole upload, including the wait for the root hash.
        await _cleanupLockService.AcquireLockAsync();
        IDbTransaction? transaction = null;

        try
        {
            // The correlation id goes into a logging scope so that every log line of this upload
            // carries it.
            var syncCorrelationId = context.GetCorrelationId();

            using (_logger.BeginScope(new Dictionary<string, object?>
            {
                ["SyncCorrelationId"] = syncCorrelationId
            }))
            {
                _logger.LogInformation("Store request received");
                // The linked source cancels when the client cancels or the host begins stopping;
                // the registration is disposed before the source, because disposal runs in reverse
                // declaration order.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
                await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());

                var runner = new ChunkStoreRunner(_blobStorePersistence, _materializer, 4);
                // The runner is fed from a bounded channel of 16 chunks that waits when full, so
                // the chunker is held back whenever storing lags; result exposes the channel
                // writer, the root-hash task and the report.
                var result = runner.Run(Source.Channel<ByteChunk>(16, false, BoundedChannelFullMode.Wait), cts.Token, transaction);

                // The writer pauses once 65536 bytes (64 * 1024) are unread and resumes below
                // 32768, so reading the gRPC stream slows when the chunker falls behind.
                var pipeOptions = new PipeOptions(
                    pauseWriterThreshold: 64 * 1024,
                    resumeWriterThreshold: 32 * 1024);

                var pipe = new Pipe(pipeOptions);
                var chunker = new Chunker(32736);
                // The chunker is started before the read loop so that it drains the pipe while
                // requests are still arriving; otherwise the writer would block at the pause
                // threshold.
                var chunkerTask = chunker.ChunkAsync(result.writer, pipe.Reader, cts.Token);

                await foreach (var request in requestStream.ReadAllAsync(cts.Token))
                {
                    // read chunk into pipe
                    await pipe.Writer.WriteAsync(request.Data.Memory, cts.Token);
                }

                // Completing the writer lets the chunker's reads see the end of the data, so
                // chunkerTask can finish.
                await pipe.Writer.CompleteAsync();

                await chunkerTask;

                // The report counters are read only after the root hash has been awaited.
                var blobStoreId = await result.rootHash;

                _logger.LogInformation("Store request completed");

                return new StoreResponse
                {
                    BlobStoreId = blobStoreId.ToString(),
                    DuplicatedBytes = result.report.DuplicatedBytes,
                    DuplicatedChunks = result.report.DuplicatedChunks,
                    StoredSize = result.report.StoredSize,
                    StoredChunks = result.report.StoredChunks,
                    TotalSize = result.report.TotalSize,
                    TotalChunks = result.report.TotalChunks
                };
            }
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            await _cleanupLockService.ReleaseLockAsync();
        }
    }

    /// <summary>
    /// Stream the content of the blob, defined by id or else by top key and level, leaf chunk by leaf chunk.
    /// </summary>
    public override async Task Fetch(FetchRequest request, IServerStreamWriter<FetchResponse> responseStream, ServerCallContext context)
    {
        // Held like Store, so compaction cannot move the chunks while they are read.
        await _cleanupLockService.AcquireLockAsync();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());

        try
        {
            var syncCorrelationId = context.GetCorrelationId();
            using var scope = _logger.BeginScope(new Dictionary<string, object?> { ["SyncCorrelationId"] = syncCorrelationId });
            _logger.LogInformation("Fetch request received");

            // Without a blob id the request names the tree directly by top key and level; with
            // one, GetTopChunk looks the blob up and may pull it first.
            var top = string.IsNullOrEmpty(request.BlobStoreId)
                ? new ChunkInformation(request.TopKey, (short)request.TopLevel, -1)
                : await GetTopChunk(request, syncCorrelationId, cts.Token);
            // One provider serves both the verification pass and the leaf fetch.
            var encryptionProvider = new RijndaelEncryptionProvider();

            // The local copy must be whole: every chunk of the tree indexed and readable from its
            // container, as a verifying pull checks it.
            if (request.VerifyIfFoundLocally)
            {
                // Verification expands the whole tree, not only the leaves, and collects each
                // chunk's HashOfHash into a set for one bulk existence query.
                var hashes = await Source.Single(top)
                    .RealiseAllHashes(top.Level, _blobStorePersistence, encryptionProvider, cts.Token)
                    .RunAsAsyncEnumerable(_materializer)
                    .Select(x => x.HashOfHash)
                    .ToHashSetAsync(cancellationToken: cts.Token);

                // If the existence query yields any item, the fetch fails with DataLoss before any
                // data is sent.
                if (await _blobStorePersistence.ChunkExistsAsync(hashes, true, cts.Token).AnyAsync(cts.Token))
                    throw new RpcException(new Status(StatusCode.DataLoss, "Local copy failed verification"));
            }

            // Leaf hashes are grouped into batches of the configured BatchSize, or the default
            // when none is set; for example, a size of 100 over 250 leaves gives groups of 100,
            // 100 and 50, and each group is fetched as a list of buffers.
            var parts = Source.Single(top)
                .RealiseLeafHashes(top.Level, _blobStorePersistence, encryptionProvider, cts.Token)
                .Select(x => x.Hash)
                .Grouped(_blobStoreOptions.BatchSize ?? ApplicationConstants.BatchSize)
                .FetchChunks(_blobStorePersistence, encryptionProvider)
                .RunAsAsyncEnumerable(_materializer);

            await foreach (var buffers in parts.WithCancellation(cts.Token))
            {
                foreach (var buffer in buffers)
                {
                    using (buffer)
                    {
                        // ByteString.CopyFrom copies the bytes, so the buffer can be disposed
                        // right after the write.
                        await responseStream.WriteAsync(new FetchResponse { Data = ByteString.CopyFrom(buffer.Memory.Span) }, cts.Token);
                    }
                }
            }

            _logger.LogInformation("Fetch request completed");
        }
        catch (Exception e) when (request.VerifyIfFoundLocally && e is ChunkNotFoundException or ChunkContainerFileNotFoundException)
        {
            throw new RpcException(new Status(StatusCode.DataLoss, e.Message));
        }
        finally
        {
            await _cleanupLockService.ReleaseLockAsync();
        }
    }

    /// <summary>
    /// The top chunk of the blob; a blob missing here is pulled from upstream first when the request asks for it.
    /// </summary>
    private async Task<ChunkInformation> GetTopChunk(FetchRequest request, Guid correlationId, CancellationToken cancellationToken)
    {
        var blobStoreId = request.BlobStoreId.GetGuid(nameof(request));
        var result = await _blobStorePersistence.GetBlobInformationAsync(blobStoreId, cancellationToken);

        // IsT1 is the NotFound case. The pull runs to completion with force and verify off, its
        // progress is discarded, and the lookup is repeated; a blob that is still missing ends in
        // NotFound.
        if (result.IsT1 && request.DownloadIfNotFoundLocally)
        {
            _logger.LogInformation("Blob {BlobStoreId} not found locally, pulling it", blobStoreId);
            await foreach (var _ in _syncPullClient.Pull(blobStoreId, false, false, correlationId, cancellationToken)) { }
            result = await _blobStorePersistence.GetBlobInformationAsync(blobStoreId, cancellationToken);
        }

        return result.Match(
            info => new ChunkInformation(info.Hash, info.Level, -1),
            _ => throw new RpcException(new Status(StatusCode.NotFound, "Blob not found")));
    }

    /// <summary>
    /// Send the blob's chunks that the upstream store lacks, then its ref count and top hash; progress streams back
    /// while it runs, the report last.
    /// </summary>
    public override async Task Push(PushRequest request, IServerStreamWriter<PushResponse> responseStream, ServerCallContext context)
    {
        // The id is parsed before the lock, so a malformed id fails without taking the lock.
        var blobStoreId = request.BlobStoreId.GetGuid(nameof(request));
        // Held like Fetch, so compaction cannot move the chunks while they are read.
        await _cleanupLockService.AcquireLockAsync();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());

        try
        {
            var syncCorrelationId = context.GetCorrelationId();
            using var scope = _logger.BeginScope(new Dictionary<string, object?> { ["SyncCorrelationId"] = syncCorrelationId });
            _logger.LogInformation("Push request received for blob store id {BlobStoreId}", blobStoreId);

            // A missing blob throws NotFound inside the try, so the lock is still released.
            var info = (await _blobStorePersistence.GetBlobInformationAsync(blobStoreId, cts.Token)).Match(
                found => found,
                _ => throw new RpcException(new Status(StatusCode.NotFound, "Blob not found")));
            var report = new SyncReport { BlobStoreId = blobStoreId, TotalBytes = info.Length };
            // Force and Verify come from the request, and BatchSize comes from the same setting as
            // Fetch; MaxTransferBatchBytes is overridden only when it is configured, otherwise it
            // keeps the SyncFactoryOptions default.
            var options = new SyncFactoryOptions { ForceSync = request.Force, Verify = request.Verify, BatchSize = _blobStoreOptions.BatchSize ?? ApplicationConstants.BatchSize };
            if (_blobStoreOptions.MaxTransferBatchBytes is { } maxTransferBatchBytes) options.MaxTransferBatchBytes = maxTransferBatchBytes;
            var installationId = await _lanvoTecClientService.GetInstallationId(cts.Token);
            var tracker = new SyncProgressTracker(blobStoreId, installationId, options, new NoOpSyncCheckpointStore(), 0);

            // The reporter writes progress to the response stream while the sync runs; it is
            // stopped before the final success message is written, so that message comes last and
            // never overlaps a progress write.
            await using var progressReporter = new ProgressReporter(report);
            progressReporter.Start(responseStream, cts.Token);
            await using (var dispatcher = new ClientSyncCallDispatcher(_pushClient, syncCorrelationId, _logger))
            {
                // The upstream calls run in a fixed order: initiate, then send the missing chunks,
                // then the ref count, and the top hash last.
                await dispatcher.InitiateAsync(info.Hash, info.Level, cts.Token);
                // The sync stream runs only for its side effects; awaiting RunWith finishes once
                // every chunk has passed through, and any stream failure surfaces here.
                await new SyncFactory(_blobStorePersistence, dispatcher, new RijndaelEncryptionProvider(), tracker, options, _logger)
                    .Sync(info.Hash, info.Level, report, cts.Token)
                    .RunWith(Sink.Ignore<ChunkInformation>(), _materializer);
                await dispatcher.InitiateRefCount(info.Hash, info.Level, cts.Token);
                await dispatcher.TransferTopHash(info.Hash, info.Level, blobStoreId, info.Length, cts.Token);
            }

            await progressReporter.StopAsync();
            await responseStream.WriteAsync(new PushResponse { SyncSuccess = ToSuccess(report) }, cts.Token);
            _logger.LogInformation("Push request completed");
        }
        finally
        {
            await _cleanupLockService.ReleaseLockAsync();
        }
    }

    /// <summary>
    /// Receive the blob from the upstream store, the chunks missing here only unless forced; the upstream's progress
    /// streams back, the report last.
    /// </summary>
    public override async Task Pull(PullRequest request, IServerStreamWriter<PullResponse> responseStream, ServerCallContext context)
    {
        var blobStoreId = request.BlobStoreId.GetGuid(nameof(request));
        // Held like Store, as the pulled chunks are written.
        await _cleanupLockService.AcquireLockAsync();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());

        try
        {
            var syncCorrelationId = context.GetCorrelationId();
            using var scope = _logger.BeginScope(new Dictionary<string, object?> { ["SyncCorrelationId"] = syncCorrelationId });
            _logger.LogInformation("Pull request received for blob store id {BlobStoreId}", blobStoreId);

            // Each item is either progress or the final report; a null report becomes an empty
            // SyncReport, so all four success counters are zero.
            await foreach (var result in _syncPullClient.Pull(blobStoreId, request.Force, request.Verify, syncCorrelationId, cts.Token))
            {
                await responseStream.WriteAsync(result.Match(
                    progress => new PullResponse { SyncProgress = new SyncOperationProgress { TotalBytes = progress.TotalBytes, BytesTransferred = progress.BytesTransferred } },
                    report => new PullResponse { SyncSuccess = ToSuccess(report ?? new SyncReport()) }), cts.Token);
            }

            _logger.LogInformation("Pull request completed");
        }
        finally
        {
            await _cleanupLockService.ReleaseLockAsync();
        }
    }

    /// <summary>
    /// Copies the four counters of a sync report into the success message shared by Push and Pull.
    /// </summary>
    private static SyncOperationSuccess ToSuccess(SyncReport report) => new()
    {
        TotalBytes = report.TotalBytes,
        BytesTransferred = report.BytesTransferred,
        TotalChunks = report.TotalChunks,
        ChunksTransferred = report.ChunksTransferred
    };

    public override async Task<DeleteResponse> Delete(DeleteRequest request, ServerCallContext context)
    {
        Guid blobStoreId;
        if (Guid.TryParse(request.BlobStoreId, out blobStoreId))
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(request.BlobStoreId, nameof(request.BlobStoreId));
        }

        await _cleanupLockService.AcquireLockAsync();

        _logger.LogInformation("Delete request received for blob store id {BlobStoreId}", blobStoreId);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
        try
        {
            // A found blob has its tree's ref counts lowered and its top key deleted; a missing
            // one only logs a warning, and a DeleteResponse is still returned, so repeating a
            // delete succeeds.
            OneOf<BlobInformation, OneOf.Types.NotFound> result =
                await _blobStorePersistence.GetBlobInformationAsync(blobStoreId, cts.Token);

            await result.Match<Task>(async blobInformation =>
                {
                    // The tree's hashes stream lazily from the top chunk into AdjustRefCountAsync,
                    // which lowers each chunk's count by one.
                    var inner = Source.Single(new ChunkInformation(blobInformation.Hash, blobInformation.Level, -1))
                        .RealiseAllHashes(blobInformation.Level, _blobStorePersistence,
                            new RijndaelEncryptionProvider(), cts.Token)
                        .RunAsAsyncEnumerable(_materializer);

                    IDbTransaction? transaction = null;
                    try
                    {
                        // A failure while adjusting ref counts is logged as a warning and
                        // swallowed, so the top key is still deleted; a failure while deleting the
                        // top key is logged as an error and rethrown to the caller.
                        try
                        {
                            await _blobStorePersistence.AdjustRefCountAsync(inner
                                .Select(x => x.HashOfHash), -1, transaction, context.CancellationToken);
                        }
                        catch (Exception e)
                        {
                            _logger.LogWarning(
                                "An error occurred during delete: Unable to adjust ref count. Error: {ErrorMessage}",
                                e.Message);
                        }

                        await _blobStorePersistence.DeleteTopKeyAsync(blobInformation.BlobStoreId,
                            transaction, cts.Token);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "An error occurred while deleting blob with BlobStoreId: {BlobStoreId}", request.BlobStoreId);
                        throw;
                    }

                }, _ =>
                {
                    _logger.LogWarning("Unable to find blob with id {BlobStoreId} for deletion", blobStoreId);
                    return Task.CompletedTask;
                });

            return new DeleteResponse();
        }
        finally
        {
            await _cleanupLockService.ReleaseLockAsync();
        }
    }

    /// <summary>
    /// Return information about the blob store content defined by id.
    /// </summary>
    public override async Task<GetBlobInfoResponse> GetBlobInfo(GetBlobInfoRequest request, ServerCallContext context)
    {
        await _cleanupLockService.AcquireLockAsync();

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        await using var _ = _hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());

        try
        {
            // The id is parsed inside the try, so a malformed id still releases the lock.
            var blobStoreId = request.BlobStoreId.GetGuid(nameof(request));
            OneOf<BlobInformation, OneOf.Types.NotFound> result =
                await _blobStorePersistence.GetBlobInformationAsync(blobStoreId, cts.Token);

            // The response echoes the request's id string as it was sent, together with the stored
            // length and top hash.
            return result.Match(
                info => new GetBlobInfoResponse
                {
                    BlobStoreId = request.BlobStoreId,
                    Size = info.Length,
                    TopHash = info.Hash
                },
                _ => throw new RpcException(new Status(StatusCode.NotFound, "Blob not found")));
        }
        finally
        {
            await _cleanupLockService.ReleaseLockAsync();
        }
    }
}
