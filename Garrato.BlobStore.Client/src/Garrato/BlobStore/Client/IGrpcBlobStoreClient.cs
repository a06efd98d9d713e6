using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;

namespace Garrato.BlobStore.Client;

/// <summary>
/// Remote operations on files, each tagged with a correlation id.
/// </summary>
public interface IGrpcBlobStoreClient
{
    Task<StoreReport> StoreFile(Stream stream, Guid correlationId, CancellationToken cancellationToken = default);
    Task FetchFile(Stream stream, Guid id, Guid correlationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Fetches by top key and level instead of by id.
    /// </summary>
    Task FetchFile(Stream stream, string topKey, short topLevel, Guid correlationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Fetches by id, pulling it first if asked and not found locally; false when the local copy fails verification.
    /// </summary>
    Task<bool> FetchBlob(Guid id, Stream stream, Guid correlationId, bool downloadIfNotFoundLocally = false, bool verifyIfFoundLocally = false, CancellationToken cancellationToken = default);
    Task DeleteFile(Guid id, Guid correlationId, CancellationToken cancellationToken = default);
    Task<global::BlobInformation> GetBlobInformation(Guid id, CancellationToken cancellationToken = default);
    IAsyncEnumerable<SyncReturnValues> Push(Guid id, Guid correlationId, bool forcePush, bool verify, CancellationToken cancellationToken = default);
    /// <summary>
    /// Push without forcing; the same as the form above with forcePush false.
    /// </summary>
    IAsyncEnumerable<SyncReturnValues> Push(Guid id, Guid correlationId, bool verify = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// Cancellation flows into the enumeration through EnumeratorCancellation, so a token given to
    /// WithCancellation also applies. downloadChunks transfers every chunk, whether or not it is
    /// found locally.
    /// </summary>
    IAsyncEnumerable<SyncReturnValues> Pull(Guid id, bool downloadChunks, bool verify, Guid correlationId, [EnumeratorCancellation] CancellationToken cancellationToken = default);
}
