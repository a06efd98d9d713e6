using OneOf;

namespace Garrato.BlobStore.Client;

/// <summary>
/// Return type for the <see cref="ISyncPullClient.Pull"/> method
/// </summary>
/// <remarks>
/// If the return value is a tuple, it contains the total amount of data, in bytes, and the amount of data that have been
/// transfered, in bytes, as the second value. If the return value type is <see cref="SyncReport"/>, synchronisation is
/// done.
/// </remarks>
[GenerateOneOf]
public partial class SyncReturnValues : OneOfBase<(long TotalBytes, long BytesTransferred), SyncReport>;
