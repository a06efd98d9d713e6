/*
 * Refreshes the shared ConfigurationContext by calling FetchConfig at startup and again after each
 * interval set by ConfigPollIntervalMinutes, until the host stops.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Fetch.Client.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Fetch.Client.Service;

public class ConfigurationPollerService : BackgroundService
{
    private readonly ILogger<ConfigurationPollerService> _logger;
    private readonly ConfigurationContext _configurationService;
    private readonly IConfiguration _configuration;

    public ConfigurationPollerService(ILogger<ConfigurationPollerService> logger,
        ConfigurationContext configurationService, IConfiguration configuration)
    {
        _logger = logger;
        _configurationService = configurationService;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Defaults to 10 and is kept between 1 and 1440 minutes; for example, 0 becomes 1 and 5000
        // becomes 1440.
        var delayMinutes = Math.Clamp(_configuration.GetValue<int>("ConfigPollIntervalMinutes", 10), 1, 1440);
        _logger.LogInformation("Starting Configuration Poller service with {interval} minutes interval", delayMinutes);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _configurationService.FetchConfig(stoppingToken);
                await Task.Delay(TimeSpan.FromMinutes(delayMinutes), stoppingToken);
            }
            catch (TaskCanceledException)
            {
                // Cancellation during the fetch or the delay ends the loop.
                break;
            }
            catch (Exception e)
            {
                // Other errors are logged and the loop retries at once, because the delay is
                // skipped.
                _logger.LogError(e, "Failed to get configuration from Platform Client");
            }
        }
    }
}
