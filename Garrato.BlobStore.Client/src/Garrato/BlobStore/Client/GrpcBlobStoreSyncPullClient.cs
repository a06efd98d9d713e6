/*
 * Pulls a blob store from a remote server over one gRPC duplex stream, where the server drives the
 * conversation and this client only answers. After sending an initiate request, the client reads
 * server messages in a loop. It records the top chunk, yields progress, answers existence checks
 * and chunk batches through the callback handlers, and captures the final report. Once the server
 * ends its stream, and only if a refcount signal arrived, it adjusts the top chunk's refcount,
 * stores the top hash and yields the report.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Garrato.BlobStore;
using Garrato.BlobStore.Proto.Sync;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace Garrato.BlobStore.Client;

public sealed class GrpcBlobStoreSyncPullClient(PullService.PullServiceClient pullServiceClient,
                                         IPullClientCallbackHandlers pullClientCallbackHandlers,
                                         ILogger<GrpcBlobStoreSyncPullClient> logger) : ISyncPullClient
{
    // Protocol version this client implements; sent on every pull request.
    private const int _currentProtocolVersion = 2;

    /// <summary>
    /// Yields (TotalBytes, BytesTransferred) tuples as progress arrives. The final report is
    /// yielded only when an InitiateRefCount message was received; otherwise enumeration ends after
    /// the progress tuples.
    /// </summary>
    public async IAsyncEnumerable<SyncReturnValues> Pull(Guid blobStoreId, bool force, bool verify, Guid correlationId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Declared outside the try so the finally block can dispose the call even when the
        // initiate write or a later step throws.
        AsyncDuplexStreamingCall<SyncSource, SyncDestination>? response = null;
        try
        {
            Metadata metadata = new()
            {
                { Constants.Headers.CorrelationId, correlationId.ToString() }
            };

            ChunkInformation? topChunk = null;
            long? totalBytes = null;
            SyncReport? result = null;

            // Bound the whole conversation with a 6 hour deadline.
            response = pullServiceClient.Pull(metadata, deadline: DateTime.UtcNow.AddHours(6), cancellationToken: cancellationToken);

            // The initiate request must be the first message on the stream, because every later
            // exchange answers a server message.
            await response.RequestStream.WriteAsync(new SyncSource
            {
                Initiate = new InitiateRequest
                {
                    BlobStoreId = blobStoreId.ToString(),
                    ForcePull = force,
                    PullVersion = _currentProtocolVersion
                }
            }, cancellationToken);
            // Timing starts after the initiate write, and elapsedTransferring later splits the
            // total into the transfer phase and the refcount phase.
            var sw = Stopwatch.StartNew();
            long elapsedTransferring = 0;

            await foreach (var destination in response.ResponseStream.ReadAllAsync(cancellationToken))
            {
                switch (destination.MessageCase)
                {
                    case SyncDestination.MessageOneofCase.Initiate:
                        // Only hash and level come from the server here, so the length is recorded
                        // as 0.
                        topChunk = new ChunkInformation(destination.Initiate.TopHash, (short)destination.Initiate.TopLevel, 0);
                        break;

                    case SyncDestination.MessageOneofCase.Progress:
                        yield return (destination.Progress.TotalBytes, destination.Progress.BytesTransferred);
                        break;

                    case SyncDestination.MessageOneofCase.CheckChunkExistence:
                        // The existence check is answered in full before the next server message
                        // is read.
                        await HandleCheckChunkExistence(verify, cancellationToken, destination, response);
                        break;

                    case SyncDestination.MessageOneofCase.TransferChunks:
                    {
                        // Each payload is copied into a pooled buffer so the chunk no longer
                        // depends on the protobuf message's memory, and ToList forces every copy
                        // before the handler runs. Level -1 is used because transferred chunks
                        // carry no level.
                        var chunks = destination.TransferChunks.Items.Select(i =>
                        {
                            var owner = MemoryPool<byte>.Shared.Rent(i.Data.Memory.Length);
                            i.Data.Memory.CopyTo(owner.Memory);
                            return new ByteChunk(new MemoryBuffer(owner, i.Data.Memory.Length), new ChunkInformation(i.Key, -1, i.Data.Memory.Length));
                        }).ToList();

                        await pullClientCallbackHandlers.TransferChunks(chunks, verify, cancellationToken);
                        // The pooled buffers are released right after the handler returns, so the
                        // handler must not keep the chunks past its await.
                        foreach (var chunk in chunks)
                        {
                            chunk.Dispose();
                        }

                        // This empty acknowledgment tells the server the batch has been handled,
                        // so it can send the next one.
                        await response.RequestStream.WriteAsync(new SyncSource
                        {
                            TransferChunks = new TransferChunkResponse()
                        }, cancellationToken);

                        break;
                    }

                    case SyncDestination.MessageOneofCase.InitiateRefCount:
                        // Marks the end of the transfer phase; the refcount-phase duration is
                        // measured from here.
                        elapsedTransferring = sw.ElapsedMilliseconds;
                        logger.LogInformation("Elapsed time transferring chunks for blob {BlobStoreId}: {ElapsedTransferring:N0}ms", blobStoreId, elapsedTransferring);
                        // An Initiate message must come before InitiateRefCount, since the top
                        // chunk is needed for finalization.
                        if (topChunk is null)
                        {
                            throw new InvalidOperationException("Top chunk is not set");
                        }
                        // Refuse to proceed when the server uses the legacy flow
                        // (empty BlobStoreId on the signal).
                        if (string.IsNullOrEmpty(destination.InitiateRefCount!.BlobStoreId))
                        {
                            throw new InvalidOperationException(
                                "Upstream server uses the legacy pull refcount flow; this client requires a v2+ server.");
                        }
                        // A non-null totalBytes marks that the refcount phase was reached and
                        // gates all work after the loop.
                        totalBytes = destination.InitiateRefCount!.Length;
                        break;

                    case SyncDestination.MessageOneofCase.Done:
                        result = new SyncReport
                        {
                            BytesTransferred = destination.Done.BytesTransferred,
                            TotalBytes = destination.Done.TotalBytes,
                            ChunksTransferred = destination.Done.ChunksTransferred,
                            TotalChunks = destination.Done.TotalChunks
                        };
                        // Closes only the request side; the loop keeps reading until the server
                        // ends its response stream.
                        await response.RequestStream.CompleteAsync();
                        break;

                    default:
                        break;
                }
            }

            await response.RequestStream.CompleteAsync();

            if (totalBytes is not null)
            {
                // Without verify, the refcount is always incremented. With verify, it is
                // incremented only when the top key is not already present. The expiry is seven
                // days from local time.
                if (!verify || !await pullClientCallbackHandlers.TopKeyExistsAsync(blobStoreId, cancellationToken))
                {
                    await pullClientCallbackHandlers.AdjustRefCount(topChunk!.Value, 1, DateTime.Now.AddDays(7), cancellationToken);
                }

                // For example, if 9,000ms have elapsed in total and the transfer phase ended at
                // 7,500ms, this logs 1,500ms.
                long elapsedRefCount = sw.ElapsedMilliseconds - elapsedTransferring;
                logger.LogInformation("Elapsed time refcounting chunks for blob {BlobStoreId}: {ElapsedRefCount:N0}ms", blobStoreId, elapsedRefCount);
                await pullClientCallbackHandlers.SetTopHash(topChunk!.Value.Hash, topChunk!.Value.Level, totalBytes.Value, blobStoreId, cancellationToken);
                yield return result;
            }
        }
        finally
        {
            // Runs on normal completion, on exceptions and when the consumer stops enumerating
            // early.
            response?.Dispose();
        }
    }

    /// <summary>
    /// Deduplicates the requested hashes, passes them to the handler, and returns every hash the
    /// handler yields in a single response message.
    /// </summary>
    private async Task HandleCheckChunkExistence(bool verify, CancellationToken cancellationToken, SyncDestination message, AsyncDuplexStreamingCall<SyncSource, SyncDestination> response)
    {
        var hashes = message.CheckChunkExistence.Hashes.ToHashSet();
        var responseMessage = new CheckChunkExistenceResponse();

        await foreach (var hash in pullClientCallbackHandlers.CheckChunkExistence(hashes, verify, cancellationToken))
        {
            responseMessage.Hashes.Add(hash);
        }

        await response.RequestStream.WriteAsync(new SyncSource
        {
            CheckChunkExistence = responseMessage
        }, cancellationToken);
    }
}
