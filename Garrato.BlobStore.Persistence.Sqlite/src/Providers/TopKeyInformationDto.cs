/*
 * Init-only row shape for a top-level key: external key bytes, level, blob key, creation and
 * last-access times as strings, plus optional delete time, assumed length and user property.
 */
#pragma warning disable CS8618

namespace Garrato.BlobStore.Persistence.Sqlite.Providers
{
    public sealed class TopKeyInformationDto
    {
        public byte[] ExternalKey { get; init; } = [];
        public short BlobLevel { get; init; }
        public string BlobKey { get; init; } = "";
        public string CreateTime { get; init; } = "";
        public string LastAccessTime { get; init; } = "";
        public string? DeleteTime { get; init; }
        public long? AssumedLength { get; init; }
        public string? UserProperty { get; init; }
    }
}
