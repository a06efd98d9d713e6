namespace LorriNo.Sync.Client.Infrastructure;

public interface ISyncContextFactory
{
    /// <summary>
    /// The lookup maps table names in the context's SQL to the names to use instead.
    /// </summary>
    ISyncContextScope CreateSyncContext(Dictionary<string, string>? tableLookup = null);

    /// <summary>
    /// Opens the named database of the blob store cleanup, creating its tables when new.
    /// </summary>
    Task<BlobStoreContext> CreateAsync(SyncContextNames name);
}

public interface ISyncContextScope : IDisposable
{
    SyncContext Context { get; }
}

public enum SyncContextNames
{
    TopKeyCleanup,
    BlobStore
}
