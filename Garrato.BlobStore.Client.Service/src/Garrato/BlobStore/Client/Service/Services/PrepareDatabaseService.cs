/*
 * Prepares the SQLite database through the injected provider when the host starts, and does
 * nothing when it stops.
 */
using Garrato.BlobStore.Persistence.Sqlite.Providers;

namespace Garrato.BlobStore.Client.Service.Services;

public class PrepareDatabaseService : IHostedService
{
    private ISqliteProvider m_provider;
    private ILogger<PrepareDatabaseService> m_logger;

    public PrepareDatabaseService(ISqliteProvider provider, ILogger<PrepareDatabaseService> logger)
    {
        m_provider = provider;
        m_logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        m_logger.LogInformation("Initializing database...");
        // This is awaited, so the host waits for initialization to complete, and any exception
        // from the provider propagates out of StartAsync.
        await m_provider.InitializeDatabase();
        m_logger.LogInformation("Database initialized");
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
