using System;
using MongoDB.Bson.Serialization.Attributes;

namespace Garrato.BlobStore.Persistence.MongoDb;

/// <summary>
/// A blob's top key; ExternalKey is the blob store id as its Guid byte array.
/// </summary>
[BsonIgnoreExtraElements]
internal class MongoDbTopKey
{
    public byte[] ExternalKey { get; internal set; } = [];
    public string BlobKey { get; internal set; } = "";
    public short BlobLevel { get; internal set; }
    public DateTimeOffset CreateTime { get; internal set; }
    public DateTimeOffset? LastAccessTime { get; internal set; }
    public DateTimeOffset? DeleteTime { get; internal set; }
    public long AssumedLength { get; internal set; }
    public string UserProperty { get; internal set; } = "";
}
