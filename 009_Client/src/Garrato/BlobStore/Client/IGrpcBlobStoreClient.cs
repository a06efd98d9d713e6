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
    Task DeleteFile(Guid id, Guid correlationId, CancellationToken cancellationToken = default);
    Task<global::BlobInformation> GetBlobInformation(Guid id, CancellationToken cancellationToken = default);
    IAsyncEnumerable<SyncReturnValues> Push(Guid id, Guid correlationId, bool forcePush, CancellationToken cancellationToken = default);
    /// <summary>
    /// Cancellation flows into the enumeration through EnumeratorCancellation, so a token given to
    /// WithCancellation also applies.
    /// </summary>
    IAsyncEnumerable<SyncReturnValues> Pull(Guid id, bool force, bool verify, Guid correlationId, [EnumeratorCancellation] CancellationToken cancellationToken = default);
}
