/*
 * MongoDB document for one blob, with Key as the document id, alongside the payload bytes,
 * creation time, reference count and size.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;

namespace Garrato.BlobStore.Persistence.MongoDb;

/// <summary>
/// Stored fields with no matching property are skipped when reading, instead of causing an error.
/// </summary>
[BsonIgnoreExtraElements]
internal class BlobEntry
{
    [BsonId]
    public string Key { get; internal set; } = "";
    public ReadOnlyMemory<byte> Value { get; internal set; } = ReadOnlyMemory<byte>.Empty;
    /// <summary>
    /// Stored as a string rather than as a BSON date.
    /// </summary>
    [BsonRepresentation(MongoDB.Bson.BsonType.String)]
    public DateTimeOffset? CreatedAt { get; internal set; }
    public int RefCount { get; internal set; } = 0;
    public long Size { get; internal set; } = 0;
}
