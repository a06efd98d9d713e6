using OneOf;

namespace Garrato.BlobStore.Client;

/// <summary>
/// Return type for the <see cref="ISyncPullClient.Pull"/> method
/// </summary>
/// <remarks>
/// If the return value is a tuple, it contains the amount of data that have been transfered, in bytes, and the time in milliseconds
/// required to perform this transfer as the second value. If the return value type is <see cref="SyncReport"/>, synchronisation is
/// done.
/// </remarks>
[GenerateOneOf]
public partial class SyncReturnValues : OneOfBase<(long BytesTransferred, long TimeTaken), SyncReport>;
