/*
 * Declares the operations a pull needs on the receiving side: finding which chunk keys are already
 * present, storing chunks, recording a blob's top hash, adjusting chunk reference counts and
 * checking whether a blob's top key exists.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garrato.BlobStore.Client;

public interface IPullClientCallbackHandlers
{
    IAsyncEnumerable<string> CheckChunkExistence(HashSet<string> keys, bool verify, CancellationToken cancellationToken);
    Task SetTopHash(string key, short level, long length, System.Guid blobStoreId, CancellationToken cancellationToken);
    Task TransferChunks(IEnumerable<ByteChunk> chunks, bool verify, CancellationToken cancellationToken);
    Task AdjustRefCount(ChunkInformation chunkInformation, short count, System.DateTime deleteTime, CancellationToken cancellationToken);
    Task<bool> TopKeyExistsAsync(System.Guid blobStoreId, CancellationToken cancellationToken);
}
