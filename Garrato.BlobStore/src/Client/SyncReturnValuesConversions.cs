using OneOf;

namespace Garrato.BlobStore.Client;

// The members [GenerateOneOf] stands for.
public partial class SyncReturnValues
{
    protected SyncReturnValues(OneOf<(long TotalBytes, long BytesTransferred), SyncReport> value) : base(value) { }

    public static implicit operator SyncReturnValues((long TotalBytes, long BytesTransferred) value) => new(value);

    public static implicit operator SyncReturnValues(SyncReport value) => new(value);
}
