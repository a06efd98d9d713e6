/*
 * Runs in the background. It first loads the saved configuration from disk, then fetches the
 * configuration from the remote side in a loop until the host stops. Fetches run every minute
 * until one reports success, and every six hours after that.
 */
using EndpointSecurity.Client.Interface;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EndpointSecurity.Client.Configuration;

public class ConfigurationPoller : BackgroundService
{
    private readonly ILogger<ConfigurationPoller> _logger;
    private readonly IConfigurationService _configurationService;

    public ConfigurationPoller(ILogger<ConfigurationPoller> logger, IConfigurationService configurationService)
    {
        _logger = logger;
        _configurationService = configurationService;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Starting Configuration Poller");
        TimeSpan defaultInterval = TimeSpan.FromMinutes(1);
        TimeSpan interval = defaultInterval;

        // A failure to read the local copy is only logged, so remote polling still starts.
        try
        {
            await _configurationService.UpdateFromLocal(stoppingToken);
        }
        catch (Exception e)
        {
            _logger.LogWarning("Unable to read previous configuration from disk. Error: {error}", e.Message);
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The wait comes before each fetch, so the first remote fetch happens one minute
                // after start.
                await Task.Delay(interval, stoppingToken);
                var result = await _configurationService.UpdateFromRemote(stoppingToken);
                if (result)
                {
                    // The interval never goes back to one minute, even if later fetches fail or
                    // return false.
                    interval = TimeSpan.FromHours(6);
                }
            }
            catch (TaskCanceledException)
            {
                break;
            }
            catch(Exception e)
            {
                _logger.LogWarning("Failed to download configuration from cloud service. Retrying in {sec}. Error: {error}", interval.TotalSeconds, e.Message);
            }
        }
    }
}
