/*
 * Wraps a gRPC blob store client to offer store, retrieve, delete, push and pull, with every call
 * run through one shared Polly retry pipeline built from configuration options. Store, retrieve
 * and delete share a two-slot semaphore, and push and pull share a four-slot one. Retrieve can
 * take a four-slot permit while still holding its two-slot permit, when it recovers a failed fetch
 * by pulling the blob again with verification. Each operation logs inside a scope keyed by a sync
 * correlation id. Most operations turn the Unavailable status whose detail reports locked cleanup
 * into BlobStoreLockedException once retries are used up.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Garrato.BlobStore;
using Garrato.BlobStore.Client;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Extensions;
using LorriNo.Sync.Client.Options;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Retry;

namespace LorriNo.Sync.Client.Services.Storage;

/// <summary>
/// Implementation of a storage service using BlobTransfer.
/// </summary>
public class BlobTransferStorageService(
    IGrpcBlobStoreClient blobStoreClient,
    ILogger<BlobTransferStorageService> logger,
    IOptions<ConfigurationOptions> configurationOptions)
    : IStoreService, IRetrieveService, IBlobTransferSyncService
{
    private readonly IGrpcBlobStoreClient _blobStoreClient = blobStoreClient;
    private readonly ILogger<BlobTransferStorageService> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    /// <summary>
    /// Built once per instance and shared by every operation. A null options wrapper throws here,
    /// and because the logger field is initialized first, a null logger throws before this runs.
    /// </summary>
    private readonly ResiliencePipeline _pipeline = ConfigureResiliencePipeline(configurationOptions?.Value ?? throw new ArgumentNullException(nameof(configurationOptions)), logger);
    /// <summary>
    /// Caps concurrent cloud transfers (push, pull and the recovery pull) at four.
    /// </summary>
    private readonly SemaphoreSlim _cloudSemaphore = new(4, 4);
    /// <summary>
    /// Caps concurrent local operations (retrieve, store and delete) at two. Retrieve keeps its
    /// slot here while its recovery pull waits for a cloud slot, so permits are taken in
    /// local-then-cloud order.
    /// </summary>
    private readonly SemaphoreSlim _localSemaphore = new(2, 2);

    /// <summary>
    /// Carries the retrieve arguments into the static pipeline callback, so that callback captures
    /// nothing.
    /// </summary>
    private readonly struct RetrieveState
    {
        public readonly Guid BlobStoreFileId;
        public readonly Stream Stream;
        public readonly Guid CorrelationId;

        public RetrieveState(Guid blobStoreFileId, Stream stream, Guid correlationId)
        {
            BlobStoreFileId = blobStoreFileId;
            Stream = stream;
            CorrelationId = correlationId;
        }
    }

    /// <inheritdoc />
    public async Task<bool> RetrieveAsync(Guid blobStoreFileId, Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // The blob is written into the caller's stream, so that stream must accept writes.
        if (!stream.CanWrite)
        {
            throw new ArgumentException("Stream must be writable", nameof(stream));
        }

        // Limit concurrent local file operations
        await _localSemaphore.WaitAsync(cancellationToken);

        // The permit is taken before this try, so the finally releases only a slot that was
        // actually acquired. A cancelled wait throws without releasing anything.
        try
        {
            // A fresh id per call ties together the log entries and blob store requests of this
            // retrieval, including every retry.
            var syncCorrelationId = Guid.NewGuid();

            using (_logger.BeginScope(new Dictionary<string, object>
                   {
                       ["SyncCorrelationId"] = syncCorrelationId
                   }))
            {
                _logger.LogInformation("Attempt to retrieve blob with key: {key} from BlobTransfer", blobStoreFileId);

                // The static callback gets the service as Item1 of the state tuple and this struct
                // as Item2. A false result from the recovery routine is not an exception, so the
                // pipeline returns it without retrying.
                var retrieveState = new RetrieveState(blobStoreFileId, stream, syncCorrelationId);

                // Execute with automatic retry on failure, and automatic blob restoration on verification failure
                var success = await _pipeline.ExecuteAsync(
                    static async (s, token) => await s.Item1.FetchBlobWithRecoveryAsync(s.Item2.BlobStoreFileId, s.Item2.Stream, s.Item2.CorrelationId, token),
                    (this, retrieveState),
                    cancellationToken);

                // Logged whenever the pipeline returns, including when success is false.
                _logger.LogInformation("Retrieved blob with key: {key} from BlobTransfer", blobStoreFileId);
                return success;
            }
        }
        catch (RpcException ex) when (ex.Status.StatusCode == StatusCode.Unavailable && ex.Status.Detail == "Operation cannot be performed while cleanup is locked.")
        {
            // Reached only after the pipeline has used up its retries for this status, because the
            // retry predicate handles it like any other exception. The RpcException is not passed
            // on as an inner exception.
            throw new BlobStoreLockedException();
        }
        finally
        {
            _localSemaphore.Release();
        }
    }

    /// <summary>
    /// Fetches a blob and restores it if verification fails due to corrupted local file.
    /// FetchBlob does not re-Pull on verification failure, so this method handles recovery.
    /// </summary>
    private async Task<bool> FetchBlobWithRecoveryAsync(Guid blobStoreFileId, Stream stream, Guid correlationId, CancellationToken cancellationToken)
    {
        // First attempt: try to get the blob
        ResetStream(stream);
        // The stream is cleared first because a pipeline retry reruns this whole method on the
        // same stream. Only seekable streams are cleared.
        var success = await _blobStoreClient.FetchBlob(blobStoreFileId, stream, correlationId, downloadIfNotFoundLocally: true, verifyIfFoundLocally: true, cancellationToken: cancellationToken);

        // A false result is treated as a possibly corrupted or missing local copy. Exceptions from
        // FetchBlob skip this recovery and go straight to the retry pipeline.
        if (!success)
        {
            _logger.LogInformation("FetchBlob returned false (possibly verification failure). Attempting recovery by re-Pull with verification.");

            // Reset stream position for retry
            ResetStream(stream);

            // Explicitly pull with verification to restore corrupted/missing local file
            await PullBlobWithVerificationAsync(blobStoreFileId, correlationId, cancellationToken);

            // Retry FetchBlob
            ResetStream(stream);
            // This is the second and last fetch in this call. If it also returns false, false goes
            // back to RetrieveAsync and no pipeline retry follows.
            success = await _blobStoreClient.FetchBlob(blobStoreFileId, stream, correlationId, downloadIfNotFoundLocally: true, verifyIfFoundLocally: true, cancellationToken: cancellationToken);

            if (!success)
            {
                _logger.LogWarning("FetchBlob still returned false after Pull with verification. Unable to recover.");
                return false;
            }
        }

        return success;
    }

    /// <summary>
    /// Pulls a blob with verification enabled to restore missing or corrupted local files.
    /// </summary>
    private async Task PullBlobWithVerificationAsync(Guid blobStoreFileId, Guid correlationId, CancellationToken cancellationToken)
    {
        // Takes a cloud slot even when called from RetrieveAsync, which already holds a local
        // slot.
        await _cloudSemaphore.WaitAsync(cancellationToken);

        try
        {
            _logger.LogInformation("Pulling blob {BlobStoreFileId} with verification enabled", blobStoreFileId);

            // Chunks are not downloaded because downloadChunks is false. The loop body is empty
            // because only the completed enumeration matters. An exception from it reaches the
            // pipeline after the cloud slot is released.
            await foreach (var _ in _blobStoreClient.Pull(blobStoreFileId, downloadChunks: false, verify: true, correlationId, cancellationToken))
            {
                // Consume all pull progress reports
            }

            _logger.LogInformation("Successfully pulled blob {BlobStoreFileId} with verification", blobStoreFileId);
        }
        finally
        {
            _cloudSemaphore.Release();
        }
    }

    /// <summary>
    /// Resets a stream to position 0 and clears it.
    /// </summary>
    private void ResetStream(Stream stream)
    {
        // Non-seekable streams are left as they are.
        if (stream.CanSeek)
        {
            stream.Position = 0;
            // Truncating as well as rewinding stops a shorter rewrite from keeping the tail of a
            // longer one. For example, if 100 bytes were written and then 60 on retry, the stream
            // would otherwise still be 100 bytes long.
            stream.SetLength(0);
        }
    }

    /// <inheritdoc />
    public async Task<Guid> StoreAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // StoreFile reads the input, so the stream must be readable.
        if (!stream.CanRead)
        {
            throw new ArgumentException("Input stream must be possible to read from", nameof(stream));
        }

        // Limit concurrent local file operations
        await _localSemaphore.WaitAsync(cancellationToken);

        try
        {
            var syncCorrelationId = Guid.NewGuid();

            using (_logger.BeginScope(new Dictionary<string, object>
                   {
                       ["SyncCorrelationId"] = syncCorrelationId
                   }))
            {
                _logger.LogInformation("Storing File to BlobStore");

                // The same stream object reaches every attempt through this anonymous state,
                // together with the one correlation id for all retries.
                var state = new { Stream = stream, CorrelationId = syncCorrelationId };

                var blobStoreFileId = await _pipeline.ExecuteAsync(
                    async (state, token) =>
                    {
                        // Rewinds before each attempt, so a retry uploads from the start and not
                        // from where a failed attempt stopped reading.
                        state.Stream.Position = 0;

                        var report = await _blobStoreClient.StoreFile(state.Stream, state.CorrelationId, token);

                        // For example, a 1,048,576-byte stream stored with a TotalSize of
                        // 1,048,000 throws here. The retry predicate handles that exception, so
                        // the whole upload is repeated up to the configured attempt count.
                        if (report.TotalSize != stream.Length)
                        {
                            _logger.LogError("The size of the stored file does not match the size of the input stream. Expected: {Expected}, Actual: {Actual}", stream.Length, report.TotalSize);
                            throw new Exception($"The size of the stored file does not match the size of the input stream. Expected: {stream.Length}, Actual: {report.TotalSize}");
                        }

                        _logger.LogInformation("Stored file with id {BlobStoreId} to the blob store. Report: {@Report}", report.BlobStoreId, report);

                        // Callers keep the id the blob store assigned here to retrieve, delete,
                        // push or pull this file later.
                        return report.BlobStoreId;
                    },
                    state,
                    cancellationToken);

                return blobStoreFileId;
            }
        }
        catch (RpcException ex) when (ex.Status.StatusCode == StatusCode.Unavailable && ex.Status.Detail == "Operation cannot be performed while cleanup is locked.")
        {
            throw new BlobStoreLockedException();
        }
        finally
        {
            _localSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task DeleteAsync(Guid blobStoreFileId, CancellationToken cancellationToken)
    {
        // Deletion shares the two local slots with retrieve and store.
        await _localSemaphore.WaitAsync(cancellationToken);
        try
        {
            var syncCorrelationId = Guid.NewGuid();

            using (_logger.BeginScope(new Dictionary<string, object>
                   {
                       ["SyncCorrelationId"] = syncCorrelationId
                   }))
            {
                _logger.LogInformation("Attempt to delete blob with key: {key} from BlobTransfer", blobStoreFileId);

                var state = new { BlobStoreFileId = blobStoreFileId, CorrelationId = syncCorrelationId };

                // Each retry resends the delete with the same correlation id.
                await _pipeline.ExecuteAsync(
                    async (state, token) => await _blobStoreClient.DeleteFile(state.BlobStoreFileId, state.CorrelationId, token),
                    state,
                    cancellationToken);
            }
        }
        catch (RpcException ex) when (ex.Status.StatusCode == StatusCode.Unavailable && ex.Status.Detail == "Operation cannot be performed while cleanup is locked.")
        {
            throw new BlobStoreLockedException();
        }
        finally
        {
            _localSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task<SyncReport> Push(Guid blobStoreFileId, Guid correlationId, IProgress<long> progress, CancellationToken cancellationToken = default)
    {
        // Unlike the local operations, push uses the caller's correlation id, so it logs under an
        // id supplied from outside.
        await _cloudSemaphore.WaitAsync(cancellationToken);
        try
        {
            using (_logger.BeginScope(new Dictionary<string, object>
                   {
                       ["SyncCorrelationId"] = correlationId
                   }))
            {
                _logger.LogInformation("Pushing blob with id {BlobStoreFileId} to BlobTransfer", blobStoreFileId);

                var state = new { BlobStoreFileId = blobStoreFileId, CorrelationId = correlationId };

                return await _pipeline.ExecuteAsync(
                    async (state, token) =>
                    {
                        var stopwatch = Stopwatch.StartNew();
                        SyncReport? report = null;
                        // The enumeration mixes progress updates with a final report. Progress
                        // goes to the caller as it arrives, and the last report seen is kept. No
                        // verification is requested.
                        await foreach (var result in _blobStoreClient.Push(state.BlobStoreFileId, state.CorrelationId, verify: false, token))
                        {
                            // Switch runs the branch for whichever case the result holds. The
                            // second item of a progress entry goes to the caller, and a report
                            // replaces the kept one.
                            result.Switch(
                                p => progress.Report(p.Item2),
                                r => report = r
                            );
                        }

                        // A stream that ends without a report counts as a failure, and since it is
                        // an exception the pipeline retries the whole push.
                        if (report is null)
                        {
                            throw new Exception("No report received from the remote blob store");
                        }

                        stopwatch.Stop();
                        // Reuse is what the remote side already had. With 10 total chunks and 3
                        // transferred, 7 were reused, and bytes are counted the same way.
                        var chunkReuse = report.TotalChunks - report.ChunksTransferred;
                        var bytesReuse = report.TotalBytes - report.BytesTransferred;

                        _logger.LogInformation("Pushed blob with id {BlobStoreFileId} to BlobTransfer in {ElapsedMilliseconds} ms. Total Chunks: {TotalChunks:N0}, Chunks Transferred: {ChunksTransferred:N0}, Chunks Reused: {ChunkReuse:N0}, Total Bytes: {TotalBytes:N0}, Bytes Transferred: {BytesTransferred:N0}, Bytes Reused: {BytesReuse:N0}", state.BlobStoreFileId, stopwatch.ElapsedMilliseconds, report.TotalChunks, report.ChunksTransferred, chunkReuse, report.TotalBytes, report.BytesTransferred, bytesReuse);

                        return report;
                    },
                    state,
                    cancellationToken);
            }
        }
        catch (RpcException ex) when (ex.Status.StatusCode == StatusCode.Unavailable && ex.Status.Detail == "Operation cannot be performed while cleanup is locked.")
        {
            throw new BlobStoreLockedException();
        }
        finally
        {
            _cloudSemaphore.Release();
        }
    }

    /// <inheritdoc />
    public async Task<SyncReport> Pull(Guid blobStoreFileId, Guid correlationId, IProgress<long> progress, CancellationToken cancellationToken = default)
    {
        await _cloudSemaphore.WaitAsync(cancellationToken);
        try
        {
            using (_logger.BeginScope(new Dictionary<string, object>
                   {
                       ["SyncCorrelationId"] = correlationId
                   }))
            {
                var state = new { BlobStoreFileId = blobStoreFileId, CorrelationId = correlationId };

                return await _pipeline.ExecuteAsync(
                    async (state, token) =>
                    {
                        _logger.LogDebug("Pulling blob with id {BlobStoreFileId} from BlobTransfer", blobStoreFileId);
                        var stopwatch = Stopwatch.StartNew();

                        SyncReport? report = null;
                        // This is the same chunk-less pull as the recovery path, but without
                        // verification.
                        await foreach (var result in _blobStoreClient.Pull(state.BlobStoreFileId, downloadChunks: false, verify: false, state.CorrelationId, token))
                        {
                            result.Switch(
                                p => progress.Report(p.Item2),
                                r => report = r
                            );
                        }

                        stopwatch.Stop();
                        // The null-conditional arithmetic lets logging continue when no report
                        // arrived, giving null reuse values instead of throwing.
                        var chunkReuse = report?.TotalChunks - report?.ChunksTransferred;
                        var bytesReuse = report?.TotalBytes - report?.BytesTransferred;
                        _logger.LogInformation("Pulled blob with id {BlobStoreFileId} from BlobTransfer in {ElapsedMilliseconds} ms. Total Chunks: {TotalChunks:N0}, Chunks Transferred: {ChunksTransferred:N0}, Chunks Reused: {ChunkReuse:N0}, Total Bytes: {TotalBytes:N0}, Bytes Transferred: {BytesTransferred:N0}, Bytes Reused: {BytesReuse:N0}", blobStoreFileId, stopwatch.ElapsedMilliseconds, report?.TotalChunks, report?.ChunksTransferred, chunkReuse, report?.TotalBytes, report?.BytesTransferred, bytesReuse);
                        // Unlike Push, a missing report neither fails nor retries; an empty
                        // SyncReport is returned instead.
                        return report ?? new SyncReport();
                    },
                    state,
                    cancellationToken);
            }
        }
        finally
        {
            _cloudSemaphore.Release();
        }
    }

    /// <summary>
    /// Builds a single retry strategy with exponential, jittered backoff between the configured
    /// base and maximum delays. It adds per-status delay overrides, retry logging, and a predicate
    /// that excludes not-found errors.
    /// </summary>
    private static ResiliencePipeline ConfigureResiliencePipeline(ConfigurationOptions options, ILogger logger)
    {
        var retryStrategyOptions = new RetryStrategyOptions
        {
            BackoffType = DelayBackoffType.Exponential,
            UseJitter = true,
            MaxRetryAttempts = options.RetryMaxAttempts,
            MaxDelay = TimeSpan.FromSeconds(options.RetryMaxDelaySeconds),
            Delay = TimeSpan.FromSeconds(options.RetryDelaySeconds),
            DelayGenerator = static arguments =>
            {
                // Returning null hands the delay back to the exponential backoff configured above,
                // so exceptions that are not gRPC errors follow that schedule.
                if (arguments.Outcome.Exception is not RpcException exception)
                {
                    return ValueTask.FromResult<TimeSpan?>(null);
                }

                // Map Grpc.Status to a retry decision
                switch (exception.Status.StatusCode)
                {
                    // These statuses keep the exponential schedule, the same as the fallthrough at
                    // the end.
                    case StatusCode.OutOfRange:
                    case StatusCode.Unimplemented:
                        // Use Polly's default backoff behavior
                        return ValueTask.FromResult<TimeSpan?>(null);

                    // Retry immediately
                    case StatusCode.Cancelled:
                    case StatusCode.Aborted:
                        // A zero delay retries at once, and the retry still counts against the
                        // attempt limit.
                        return ValueTask.FromResult(new TimeSpan?(TimeSpan.Zero));

                    // Retry after a delay
                    case StatusCode.Unavailable:
                        // A fixed five seconds replaces the exponential delay for every
                        // Unavailable retry, including the locked-cleanup case the callers
                        // convert.
                        return ValueTask.FromResult(new TimeSpan?(TimeSpan.FromSeconds(5)));

                    // An Internal status whose message contains a Cancelled status code is treated
                    // like Cancelled and retried at once.
                    case StatusCode.Internal when exception.Message.Contains("StatusCode=\"Cancelled\""):
                        return ValueTask.FromResult(new TimeSpan?(TimeSpan.Zero));
                }

                return ValueTask.FromResult<TimeSpan?>(null);
            },
            OnRetry = (OnRetryArguments<object> arguments) =>
            {
                // Runs before each retry waits. Unavailable and Aborted get their own warning
                // whatever the delay is.
                if (arguments.Outcome.Exception is RpcException { Status.StatusCode: StatusCode.Unavailable } exception)
                {
                    logger.LogWarning("Retrying operation due to unavailable service. {Message}", arguments.Outcome.Exception.Message);
                }
                else if (arguments.Outcome.Exception is RpcException { Status.StatusCode: StatusCode.Aborted } rpcAbortException)
                {
                    // Http2Stream poisoning: a prior call on the shared channel aborted, and the channel
                    // may hand back a stale 'poisoned' Http2Stream. Retry immediately to let the channel
                    // replace the stale stream instead of waiting out an exponential backoff.
                    logger.LogWarning("Retrying operation due to aborted stream (poisoned Http2Stream). {Message}", arguments.Outcome.Exception.Message);
                }
                else
                {
                    // Other failures are logged only when the coming delay rounds up to at least
                    // one second.
                    var message = arguments.Outcome.Exception?.Message ?? "No exception message";
                    // For example, a 0.3-second delay rounds up to 1 and is logged, while the zero
                    // delay for Cancelled gives 0 and is not logged.
                    var delayInSeconds = (int)Math.Ceiling(arguments.RetryDelay.TotalSeconds);

                    if (delayInSeconds > 0)
                    {
                        logger.LogWarning("Retrying operation in {DelaySeconds} second(s) due to exception: {Exception}", delayInSeconds, message);
                    }
                }

                return ValueTask.CompletedTask;
            },
            ShouldHandle = new PredicateBuilder().Handle<Exception>(ex =>
            {
                // Not-found statuses go back to the caller at once instead of being retried.
                if (ex is RpcException { StatusCode: StatusCode.NotFound })
                {
                    return false;
                }
                if (ex is RpcException rpcEx && rpcEx.IsBlobNotFoundError())
                {
                    return false; // Do not retry when blob is missing from the blob store
                }
                // Every other exception is retried up to RetryMaxAttempts, including the
                // size-mismatch and missing-report exceptions thrown above.
                return true;
            })
        };

        // The pipeline holds only this retry strategy, with no timeout or circuit breaker added.
        return new ResiliencePipelineBuilder().AddRetry(retryStrategyOptions).Build();
    }
}
