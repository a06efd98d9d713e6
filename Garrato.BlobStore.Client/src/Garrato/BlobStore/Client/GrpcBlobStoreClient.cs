using System.Runtime.CompilerServices;
using Garrato.BlobStore.Grpc;
using Google.Protobuf;
using Grpc.Core;

namespace Garrato.BlobStore.Client;

/// <summary>
/// Client of the local blob store service; every call carries its correlation id in the headers.
/// </summary>
public sealed class GrpcBlobStoreClient(Grpc.BlobStore.BlobStoreClient client) : IGrpcBlobStoreClient
{
    private const int _storeMessageSize = 64 * 1024;

    public async Task<StoreReport> StoreFile(Stream stream, Guid correlationId, CancellationToken cancellationToken = default)
    {
        using var call = client.Store(Headers(correlationId), cancellationToken: cancellationToken);

        var buffer = new byte[_storeMessageSize];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await call.RequestStream.WriteAsync(new StoreRequest { Data = ByteString.CopyFrom(buffer, 0, read) }, cancellationToken);
        }

        await call.RequestStream.CompleteAsync();
        var response = await call;

        return new StoreReport
        {
            BlobStoreId = Guid.Parse(response.BlobStoreId),
            TotalSize = response.TotalSize,
            TotalChunks = response.TotalChunks,
            DuplicatedBytes = response.DuplicatedBytes,
            DuplicatedChunks = response.DuplicatedChunks,
            StoredSize = response.StoredSize,
            StoredChunks = response.StoredChunks
        };
    }

    public Task FetchFile(Stream stream, Guid id, Guid correlationId, CancellationToken cancellationToken = default) =>
        FetchBlob(id, stream, correlationId, cancellationToken: cancellationToken);

    public Task FetchFile(Stream stream, string topKey, short topLevel, Guid correlationId, CancellationToken cancellationToken = default) =>
        Fetch(new FetchRequest { TopKey = topKey, TopLevel = topLevel }, stream, correlationId, cancellationToken);

    /// <summary>
    /// The service ends the call with DataLoss when the local copy fails verification.
    /// </summary>
    public async Task<bool> FetchBlob(Guid id, Stream stream, Guid correlationId, bool downloadIfNotFoundLocally = false,
        bool verifyIfFoundLocally = false, CancellationToken cancellationToken = default)
    {
        var request = new FetchRequest
        {
            BlobStoreId = id.ToString(),
            DownloadIfNotFoundLocally = downloadIfNotFoundLocally,
            VerifyIfFoundLocally = verifyIfFoundLocally
        };

        try
        {
            await Fetch(request, stream, correlationId, cancellationToken);
            return true;
        }
        catch (RpcException e) when (e.StatusCode == StatusCode.DataLoss)
        {
            return false;
        }
    }

    private async Task Fetch(FetchRequest request, Stream stream, Guid correlationId, CancellationToken cancellationToken)
    {
        using var call = client.Fetch(request, Headers(correlationId), cancellationToken: cancellationToken);

        await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken))
        {
            await stream.WriteAsync(response.Data.Memory, cancellationToken);
        }
    }

    public async Task DeleteFile(Guid id, Guid correlationId, CancellationToken cancellationToken = default)
    {
        await client.DeleteAsync(new DeleteRequest { BlobStoreId = id.ToString() }, Headers(correlationId), cancellationToken: cancellationToken);
    }

    public async Task<global::BlobInformation> GetBlobInformation(Guid id, CancellationToken cancellationToken = default)
    {
        var response = await client.GetBlobInfoAsync(new GetBlobInfoRequest { BlobStoreId = id.ToString() }, cancellationToken: cancellationToken);

        return new global::BlobInformation { BlobStoreId = Guid.Parse(response.BlobStoreId), Size = response.Size, TopHash = response.TopHash };
    }

    public async IAsyncEnumerable<SyncReturnValues> Push(Guid id, Guid correlationId, bool forcePush, bool verify,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var request = new PushRequest { BlobStoreId = id.ToString(), Force = forcePush, Verify = verify };
        using var call = client.Push(request, Headers(correlationId), cancellationToken: cancellationToken);

        await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken))
        {
            yield return ToSyncReturnValues(id, response.SyncProgress, response.SyncSuccess, response.SyncFailure);
        }
    }

    public IAsyncEnumerable<SyncReturnValues> Push(Guid id, Guid correlationId, bool verify = false, CancellationToken cancellationToken = default) =>
        Push(id, correlationId, false, verify, cancellationToken);

    public async IAsyncEnumerable<SyncReturnValues> Pull(Guid id, bool downloadChunks, bool verify, Guid correlationId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var request = new PullRequest { BlobStoreId = id.ToString(), Force = downloadChunks, Verify = verify };
        using var call = client.Pull(request, Headers(correlationId), cancellationToken: cancellationToken);

        await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken))
        {
            yield return ToSyncReturnValues(id, response.SyncProgress, response.SyncSuccess, response.SyncFailure);
        }
    }

    /// <summary>
    /// Progress becomes a (total, transferred) pair, success the final report; a failure throws.
    /// </summary>
    private static SyncReturnValues ToSyncReturnValues(Guid id, SyncOperationProgress? progress, SyncOperationSuccess? success,
        SyncOperationFailure? failure)
    {
        if (failure is not null)
            throw new InvalidOperationException(failure.ErrorMessage);

        if (success is not null)
        {
            return new SyncReport
            {
                BlobStoreId = id,
                TotalBytes = success.TotalBytes,
                BytesTransferred = success.BytesTransferred,
                TotalChunks = success.TotalChunks,
                ChunksTransferred = success.ChunksTransferred
            };
        }

        return (progress!.TotalBytes, progress.BytesTransferred);
    }

    private static Metadata Headers(Guid correlationId) => new() { { Constants.Headers.CorrelationId, correlationId.ToString() } };
}
