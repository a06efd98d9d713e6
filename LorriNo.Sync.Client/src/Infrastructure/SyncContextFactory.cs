/*
 * Creates database contexts in two ways. Sync contexts are resolved from the container inside
 * their own child lifetime scope, and a SyncContextScope owns that scope, so disposing it disposes
 * the context resolved there. Blob store contexts are built directly from configuration and
 * returned unowned, so the caller must dispose them.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace LorriNo.Sync.Client.Infrastructure;

public class SyncContextFactory : ISyncContextFactory
{
    private readonly ILifetimeScope _lifetimeScope;

    public SyncContextFactory(ILifetimeScope lifetimeScope)
    {
        _lifetimeScope = lifetimeScope;
    }

    public ISyncContextScope CreateSyncContext(Dictionary<string, string>? tableLookup = null)
    {
        var scope = _lifetimeScope.BeginLifetimeScope();
        // The optional lookup is passed as a typed parameter that fills the context's
        // TempTableNames; null yields an empty map.
        var context = scope.Resolve<SyncContext>(TypedParameter.From<IEnumerable<KeyValuePair<string, string>>?>(tableLookup));
        return new SyncContextScope(scope, context);
    }

    /// <summary>
    /// A name with a connection string (BlobStore: the local blob store's own database) opens that
    /// database; any other is a file of this service, created when new.
    /// </summary>
    public async Task<BlobStoreContext> CreateAsync(SyncContextNames name)
    {
        var connectionString = _lifetimeScope.Resolve<IConfiguration>().GetConnectionString(name.ToString());
        var options = new DbContextOptionsBuilder<BlobStoreContext>()
            .UseSqlite(connectionString ?? $"Data Source={name}.sqlite3;Pooling=False")
            .Options;
        var context = new BlobStoreContext(options);
        // Only the fallback local file gets its schema created; a configured database is opened as
        // it is.
        if (connectionString is null)
            await context.Database.EnsureCreatedAsync();
        return context;
    }
}

public sealed class SyncContextScope : ISyncContextScope
{
    private readonly ILifetimeScope _scope;

    public SyncContextScope(ILifetimeScope scope, SyncContext context)
    {
        Context = context;
        _scope = scope;
    }

    public SyncContext Context { get; }

    public void Dispose()
    {
        _scope?.Dispose();
    }
}
