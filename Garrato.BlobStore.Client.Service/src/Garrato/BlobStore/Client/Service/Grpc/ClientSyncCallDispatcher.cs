/*
 * Drives the client side of one bidirectional Push call, opened in the constructor with a
 * correlation-id header. Each operation writes one SyncDestination message and then reads the
 * reply from the shared response stream. A single-slot semaphore makes each write and its reply
 * one exclusive exchange, so concurrent callers cannot read each other's replies. Failures are
 * logged and rethrown. DisposeAsync completes the request stream once no exchange is in progress.
 */
using Garrato.BlobStore.Proto.Sync;

using Google.Protobuf;

using Grpc.Core;

namespace Garrato.BlobStore.Client.Service.Grpc;

public sealed class ClientSyncCallDispatcher : ISyncCallDispatcher, IAsyncDisposable
{
  private readonly ILogger _logger;
  private readonly IClientStreamWriter<SyncDestination> _requestStream;
  private readonly IAsyncStreamReader<SyncSource> _responseStream;

  /// <summary>
  /// One permit means at most one write-then-read exchange at a time. Interleaved exchanges would
  /// mismatch requests and replies on the shared streams.
  /// </summary>
  private readonly SemaphoreSlim _semaphore = new(1, 1);

  public ClientSyncCallDispatcher(PushService.PushServiceClient client, Guid correlationId, ILogger logger)
  {
    this._logger = logger;
    var headers = new Metadata { { Constants.Headers.CorrelationId, correlationId.ToString() } };

    // Only the call's two streams are kept; the call object itself is not stored.
    var call = client.Push(headers);
    _requestStream = call.RequestStream;
    _responseStream = call.ResponseStream;
  }

  public async Task InitiateAsync(string hash, int level, CancellationToken cancellationToken)
  {
    await _semaphore.WaitAsync(cancellationToken);
    try
    {
      var request = new SyncDestination
      {
        Initiate = new InitiateResponse
        {
          TopHash = hash,
          TopLevel = level
        }
      };

      await _requestStream.WriteAsync(request, cancellationToken);
      // Consumes one reply to keep requests and replies paired; its content is not inspected.
      await _responseStream.MoveNext(cancellationToken);
    }
    catch (Exception e)
    {
      _logger.LogError(e, $"{nameof(InitiateAsync)}: {hash}, {level}");
      throw;
    }
    finally
    {
      _semaphore.Release();
    }
  }

  public async Task<IReadOnlyCollection<string>> ChunkExistsAsync(IEnumerable<string> hashes, bool verify, CancellationToken cancellationToken)
  {
    await _semaphore.WaitAsync(cancellationToken);
    try
    {
      var batchRequest = new CheckChunkExistenceRequest
      {
        Hashes = { hashes },
        Verify = verify
      };
      var request = new SyncDestination
      {
        CheckChunkExistence = batchRequest
      };

      await _requestStream.WriteAsync(request, cancellationToken);

      await _responseStream.MoveNext(cancellationToken);
      // Any reply kind other than CheckChunkExistence raises InvalidOperationException, which is
      // logged and rethrown.
      if (_responseStream.Current.MessageCase != SyncSource.MessageOneofCase.CheckChunkExistence)
      {
        throw new InvalidOperationException("Unexpected response");
      }

      return _responseStream.Current.CheckChunkExistence.Hashes;
    }
    catch (Exception e)
    {
      _logger.LogError(e, nameof(ChunkExistsAsync));
      throw;
    }
    finally
    {
      _semaphore.Release();
    }
  }

  public async Task<IEnumerable<ByteChunk>> TransferChunks(IEnumerable<ByteChunk> chunks, CancellationToken cancellationToken)
  {
    await _semaphore.WaitAsync(cancellationToken);

    try
    {
      var batchRequest = new TransferChunkRequest
      {
        Items =
        {
          chunks.Select(i => new TransferChunkItem
          {
            Key = i.ChunkInformation.Hash,
            Data = UnsafeByteOperations.UnsafeWrap(i.Data.Memory),
            RawLength = i.ChunkInformation.Length
          })
        }
      };


      var request = new SyncDestination
      {
        TransferChunks = batchRequest
      };

      await _requestStream.WriteAsync(request, cancellationToken);

      await _responseStream.MoveNext(cancellationToken);

      if (_responseStream.Current.MessageCase != SyncSource.MessageOneofCase.TransferChunks)
      {
        throw new InvalidOperationException("Unexpected response");
      }

      // The input chunks are returned as given once the TransferChunks reply arrives.
      return chunks;
    }
    catch (Exception e)
    {
      _logger.LogError(e, nameof(TransferChunks));
      throw;
    }
    finally
    {
      _semaphore.Release();
    }
  }

  public async Task TransferTopHash(string hash, int level, Guid blobStoreId, long length, CancellationToken cancellationToken)
  {
    await _semaphore.WaitAsync(cancellationToken);

    try
    {
      var request = new SyncDestination
      {
        SetTopHash = new SetTopHashRequest
        {
          Key = hash,
          Level = level,
          BlobStoreId = blobStoreId.ToString("N"),
          Length = length
        }
      };

      await _requestStream.WriteAsync(request, cancellationToken);

      await _responseStream.MoveNext(cancellationToken);
    }
    catch (Exception e)
    {
      _logger.LogError(e, nameof(TransferTopHash));
      throw;
    }
    finally
    {
      _semaphore.Release();
    }
  }

  public async Task InitiateRefCount(string topHash, int topLevel, CancellationToken cancellationToken)
  {
    await _semaphore.WaitAsync(cancellationToken);
    try
    {
      var request = new SyncDestination
      {
        InitiateRefCount = new RefCountRequest
        {
          TopHash = topHash,
          TopLevel = topLevel
        }
      };

      await _requestStream.WriteAsync(request, cancellationToken);

      // Reads replies until one that is not a keep-alive arrives, and any other message kind
      // throws. For example, keep-alive, keep-alive, final takes three MoveNext calls.
      do
      {
        await _responseStream.MoveNext(cancellationToken);
        if (_responseStream.Current.MessageCase != SyncSource.MessageOneofCase.RefCountReply)
        {
          throw new InvalidOperationException("Unexpected response");
        }
        if (_responseStream.Current.RefCountReply.IsKeepAlive)
        {
          continue;
        }

        break;
      } while (true);

    }
    catch (Exception e)
    {
      _logger.LogError(e, nameof(InitiateRefCount));
      throw;
    }
    finally
    {
      _semaphore.Release();
    }
  }

  public async ValueTask DisposeAsync()
  {
    // Dispose waits at most 30 seconds for an in-flight exchange. On timeout it logs a warning and
    // returns without completing the request stream.
    using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

    try
    {
      await _semaphore.WaitAsync(timeoutCts.Token);
    }
    catch (OperationCanceledException)
    {
      _logger.LogWarning("Timeout waiting for semaphore during dispose");
      return;
    }

    try
    {
      // Completing the request stream signals the end of the client side. Errors here are logged,
      // not thrown.
      await _requestStream.CompleteAsync();
    }
    catch (Exception e)
    {
      _logger.LogError(e, nameof(DisposeAsync));
    }
    finally
    {
      _semaphore.Release();
    }
  }
}
