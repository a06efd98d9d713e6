namespace LorriNo.Sync.Client.Services.Storage;

/// <summary>
/// This exception is thrown if Blob stores sql connection/table is blocked and not released before timeout happend
/// </summary>
public class BlobStoreLockedException : Exception
{
    /// <summary>
    /// Has no message and no inner exception; the type alone tells the caller that the lock timed
    /// out.
    /// </summary>
    public BlobStoreLockedException()
    {
    }
}
