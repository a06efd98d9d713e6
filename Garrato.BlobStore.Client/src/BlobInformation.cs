/*
 * Immutable record of one blob store entry: its identifier, size and top hash.
 */
using System;

public class BlobInformation
{
    public Guid BlobStoreId { get; init; }

    public long Size { get; init; }

    public string TopHash { get; init; } = string.Empty;
}
