/*
 * Listed blob: id, key, level, access time, optional deletion, length.
 */
namespace Garrato.BlobStore.Persistence;

public record BlobInfoEx(
    string BlobId, string BlobKey, int BlobLevel, DateTimeOffset LastAccessTime, DateTimeOffset? DeleteTime, int AssumedLength);
