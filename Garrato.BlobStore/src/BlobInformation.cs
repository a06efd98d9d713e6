namespace Garrato.BlobStore;

/// <summary>
/// The top key of a stored blob: its id, top hash and level, and the total plain length.
/// </summary>
public class BlobInformation(Guid blobstoreId, string hash, short level, long totalFileLength)
{
    public Guid BlobStoreId { get; } = blobstoreId;
    public string Hash { get; } = hash;
    public short Level { get; } = level;
    public long Length { get; } = totalFileLength;
}
