/*
 * Serves gRPC utility calls over the local blob store. ListBlobs streams blob records straight
 * from persistence. ListChunks expands a blob's top hash into its chunk entries and streams them
 * with their stored lengths. VerifyBlob compares the local chunk set with the one the pull service
 * reports. Chunk expansion runs as an Akka stream that starts from the blob's top hash, is
 * realised by RealiseAllHashes and runs on the injected actor system's materializer. Every call
 * cancels on either the client's cancellation or host shutdown.
 */
using System.Threading.Channels;

using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;

using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Proto.Sync;
using Garrato.BlobStore.Streams;
using Garrato.BlobStore.Utilities.Proto;

using Grpc.Core;

using OneOf;

namespace Garrato.BlobStore.Client.Service.Grpc;

public sealed class BlobStoreUtilitiesService(IBlobStorePersistence blobStorePersistence,
                                       IHostApplicationLifetime hostApplicationLifetime,
                                       PullService.PullServiceClient pullServiceClient,
                                       Services.ICleanupLockService cleanupLockService,
                                       ActorSystem actorSystem)
  : Garrato.BlobStore.Utilities.Proto.BlobStoreUtilitiesService.BlobStoreUtilitiesServiceBase
{

  private IBlobStorePersistence blobStorePersistence = blobStorePersistence;
  private IHostApplicationLifetime hostApplicationLifetime = hostApplicationLifetime;
  private PullService.PullServiceClient pullServiceClient = pullServiceClient;
  private ActorSystem actorSystem = actorSystem;

  public override async Task ListBlobs(ListBlobsRequest request, IServerStreamWriter<ListBlobsResponse> responseStream, ServerCallContext context)
  {
    // The linked source cancels when the client cancels the call, and the registration below also
    // cancels it on application stopping.
    using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);

    // The registration is disposed when the block ends, before cts is disposed at method exit, so
    // the shutdown callback cannot fire on a disposed source.
    var registration = hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
    await using (registration)
    {
      // Each persisted blob becomes one response message, and cancellation stops both the
      // enumeration and the write in progress.
      await foreach (var blob in blobStorePersistence.ListBlobs(request.Count).WithCancellation(cts.Token))
      {
        await responseStream.WriteAsync(new ListBlobsResponse
        {
          BlobId = blob.BlobId,
          BlobKey = blob.BlobKey,
          BlobLevel = blob.BlobLevel,
          LastAccessTime = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(blob.LastAccessTime),
          DeleteTime = blob.DeleteTime.HasValue ? Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(blob.DeleteTime.Value) : null,
          AssumedLength = blob.AssumedLength
        }, cts.Token);
      }
    }
  }

  public override async Task ListChunks(ListChunksRequest request,
                                 IServerStreamWriter<ListChunksResponse> responseStream,
                                 ServerCallContext context)

  {
    if (Guid.TryParse(request.BlobId, out var blobStoreId))
      ArgumentException.ThrowIfNullOrWhiteSpace(request.BlobId, nameof(request.BlobId));

    using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);

    var registration = hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
    await using (registration)
    {
      // Stream all chunk information on response stream.      
      var blobInformationOrNotFound = await blobStorePersistence.GetBlobInformationAsync(blobStoreId, cts.Token);

      // A missing blob raises TopKeyNotFoundException before anything is written to the response
      // stream.
      var blobInformation = blobInformationOrNotFound.Match(
        blobInformation => blobInformation,
        _ => throw new TopKeyNotFoundException(blobStoreId));

      // The top hash enters the stream as a single element with length -1. RealiseAllHashes
      // expands it from the blob's stored level, using persistence and a new
      // RijndaelEncryptionProvider.
      var source = Source.Single(new ChunkInformation(blobInformation.Hash, blobInformation.Level, -1))
                         .RealiseAllHashes(blobInformation.Level,
                                           blobStorePersistence,
                                           new RijndaelEncryptionProvider(),
                                           cts.Token);

      // Capacity 16 gives backpressure: when 16 entries wait unread, the Akka sink pauses until
      // WriteToGrpc drains the channel.
      var chunkInfoChannel = Channel.CreateBounded<ChunkInformation>(16);

      // The reader starts before the stream runs, so the channel is drained from the first element
      // on.
      var grpcWriterTask = WriteToGrpc(chunkInfoChannel.Reader, responseStream, blobStorePersistence, cts.Token);
      // Passing true lets the sink complete the channel writer when the stream finishes. That ends
      // the ReadAllAsync loop in WriteToGrpc.
      var listChunksTask = source.ToMaterialized(Sink.FromWriter(chunkInfoChannel.Writer, true), Keep.None)
                                 .Run(actorSystem.Materializer());

      // The call finishes when the writer task finishes, which is after the channel completes and
      // every batch is written.
      await grpcWriterTask;
    }
  }

  public override async Task<VerifyBlobResponse> VerifyBlob(VerifyBlobRequest request, ServerCallContext context)
  {
    if (Guid.TryParse(request.BlobId, out var blobStoreId))
      ArgumentException.ThrowIfNullOrWhiteSpace(request.BlobId, nameof(request.BlobId));

    using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
    var registration = hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
    await using (registration)
    {
      // The local set is built fully before the remote call starts, so the two lookups run one
      // after the other.
      var localChunksTask = GetLocalChunks(blobStoreId, cts);
      var localChunks = await localChunksTask;

      var remoteChunksTask = GetRemoteChunks(request, cts);
      var remoteChunks = await remoteChunksTask;
      // SetEquals uses the sets' ChunkInformationEqualityComparer, so the blob is verified only
      // when both sides hold the same entries under that comparer, regardless of order.
      if (localChunks.SetEquals(remoteChunks))
      {
        return new VerifyBlobResponse { Verified = true };
      }
      else
      {
        return new VerifyBlobResponse { Verified = false };
      }
    }
  }

  async Task<HashSet<ChunkInformation>> GetRemoteChunks(VerifyBlobRequest request, CancellationTokenSource cts)
  {
    // The remote side is queried with the request's BlobId string as received.
    using var remoteResponse = pullServiceClient.ListRemoteBlobChunkInfo(new ListRemoteBlobChunkInfoRequest
    {
      BlobId = request.BlobId
    });

    var remoteChunks =
      await remoteResponse.ResponseStream
                          .ReadAllAsync(cts.Token)
                          .Select(r => new ChunkInformation(r.Hash, (short)r.Level, r.Length))
                          .ToListAsync(cts.Token);


    // DistinctBy keeps the first entry for each Hash. For example, two entries with hash "a" at
    // levels 0 and 1 reduce to the level-0 one before the set is built.
    var remoteChunksSet = remoteChunks.DistinctBy(chunk => chunk.Hash).ToHashSet(new ChunkInformationEqualityComparer()); // Necessary to remove duplicates.

    return remoteChunksSet;
  }

  /// <summary>
  /// Uses the same expansion as ListChunks but collects every entry into memory instead of
  /// streaming.
  /// </summary>
  async Task<HashSet<ChunkInformation>> GetLocalChunks(Guid blobStoreId, CancellationTokenSource cts)
  {
    var blobInformationOrNotFound = await blobStorePersistence.GetBlobInformationAsync(blobStoreId, cts.Token);

    var blobInformation = blobInformationOrNotFound.Match(
      blobInformation => blobInformation,
      _ => throw new TopKeyNotFoundException(blobStoreId));

    var localChunksList = await Source.Single(new ChunkInformation(blobInformation.Hash, blobInformation.Level, -1))
                                      .RealiseAllHashes(blobInformation.Level,
                                                        blobStorePersistence,
                                                        new RijndaelEncryptionProvider(),
                                                        cts.Token)
                                      .RunAsAsyncEnumerable(actorSystem.Materializer())
                                      .ToListAsync(cts.Token);

    var localChunksSet = localChunksList.DistinctBy(chunk => chunk.Hash).ToHashSet(new ChunkInformationEqualityComparer()); // Necessary to remove duplicates.
    return localChunksSet;
  }

  /// <summary>
  /// Waits for one entry, then takes everything else already buffered without waiting. It looks up
  /// stored lengths for the whole batch with one GetChunkInformationAsync call by HashOfHash. For
  /// example, if 5 entries are queued when the first read returns, one lookup covers all 5 before
  /// they are written.
  /// </summary>
  static async Task WriteToGrpc(ChannelReader<ChunkInformation> reader,
                                IServerStreamWriter<ListChunksResponse> responseStream,
                                IBlobStorePersistence blobStorePersistence,
                                CancellationToken cancellationToken)
  {
    var batch = new List<ChunkInformation>();

    await foreach (var item in reader.ReadAllAsync(cancellationToken))
    {
      batch.Add(item);

      while (reader.TryRead(out var next))
      {
        batch.Add(next);
      }

      var chunks = batch.Select(c => c.HashOfHash).ToArray();
      var storeInformation = await blobStorePersistence.GetChunkInformationAsync(chunks, cancellationToken);

      // ToDictionary throws if the persistence result holds the same Hash twice.
      var storeLengthByHash = storeInformation.ToDictionary(c => c.Hash, c => c.StoreLength);
      foreach (var chunk in batch)
      {
        // A chunk without a stored record is written with StoreLength at its default value.
        storeLengthByHash.TryGetValue(chunk.HashOfHash, out var storeLength);
        await responseStream.WriteAsync(new ListChunksResponse
        {
          Hash = chunk.Hash,
          Level = chunk.Level,
          Length = chunk.Length,
          StoreLength = storeLength
        }, cancellationToken);
      }

      // The list is reused, so it is cleared before the next wait for input.
      batch.Clear();
    }
  }
}
