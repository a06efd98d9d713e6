/*
 * Fills in the BlobStoreOptions that the scope hands out when the host starts. The upstream blob
 * store URI is taken from the application options, then from the existing configuration, and only
 * if both are null is it looked up from the server with unlimited retries. The code then derives
 * the chunk store directory, the SQLite connection string and a default batch size from a single
 * root folder.
 */
using LanvoTec.Services.DigitalPlaformClient;
using Garrato.BlobStore.Configuration;
using Polly;
using Polly.Retry;

namespace Garrato.BlobStore.Client.Service.Services;

public class ConfigureBlobStoreService : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ApplicationOptions _options;
    private readonly ILogger< ConfigureBlobStoreService > _logger;
    private readonly AsyncRetryPolicy _retryPolicy;

    public ConfigureBlobStoreService(IServiceProvider serviceProvider, ApplicationOptions options, ILogger< ConfigureBlobStoreService > logger)
    {
        _serviceProvider = serviceProvider;
        _options = options;
        _logger = logger;
        // Every exception is retried with no attempt limit, and the wait grows one second per
        // attempt up to a ten-second cap (attempt 3 waits 3s, attempt 15 waits 10s), so startup
        // does not finish until the server lookup succeeds.
        _retryPolicy = Policy.Handle< Exception >()
            .WaitAndRetryForeverAsync(retryAttempt => TimeSpan.FromSeconds(retryAttempt > 10 ? 10 : retryAttempt),
                (exception, timespan) =>
                {
                    _logger.LogDebug(exception, $"Error: {exception.Message} when trying to communicate with LanvoTec.Client. Sleeping {timespan.TotalSeconds} seconds before retrying.");
                });
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Configuring BlobStoreService");

        var scope = _serviceProvider.CreateScope();

        try
        {
            var clientService = scope.ServiceProvider.GetRequiredService< ILanvoTecClientService >();

            var configuration = scope.ServiceProvider.GetRequiredService< BlobStoreOptions >();
            
            Uri basePath = await GetBasePath(configuration, clientService);
            // Setting Path replaces any path the base URI already had, so only its scheme, host
            // and port are kept.
            UriBuilder builder = new UriBuilder(basePath)
            {
                Path = "api/dp-blobstore-public-service"
            };
            configuration.UpstreamBlobStore = builder.Uri;
            _logger.LogInformation("UpstreamBlobStore set to {UpstreamBlobStore}", configuration.UpstreamBlobStore);


            // The application option takes precedence over the configuration, with "/" as the
            // fallback; for example, "/data" becomes "/data/", giving "/data/ChunkStore/" and
            // "/data/ChunkStore.db", with separators converted for the current OS.
            string root = _options.ChunkStoreBasePath ?? configuration.ChunkStoreBasePath ?? "/";
            if (!root.EndsWith('/'))
                root += "/";
            configuration.ChunkStorePath = $"{root}ChunkStore/".Replace('/', Path.DirectorySeparatorChar);
            _logger.LogInformation("ChunkStorePath set to {ChunkStorePath}", Path.GetFullPath(configuration.ChunkStorePath));

            configuration.BlobStorePersistence = $"Data Source={root}ChunkStore.db; Pooling=True;".Replace('/', Path.DirectorySeparatorChar);

            // A batch size that is already configured is kept; otherwise the application option is
            // used, or the constant if that is null.
            configuration.BatchSize ??= _options.BatchSize ?? ApplicationConstants.BatchSize;
        }
        finally
        {
            scope.Dispose();
        }
    }

    private async Task< Uri > GetBasePath(BlobStoreOptions configuration, ILanvoTecClientService clientService)
    {
        return _options.UpstreamBlobStore ?? configuration.UpstreamBlobStore ?? await _retryPolicy.ExecuteAsync(async () => await clientService.GetServerUrl("", false));

    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
