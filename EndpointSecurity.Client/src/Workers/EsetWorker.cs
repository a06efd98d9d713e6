/*
 * Checks once a minute whether the management agent is installed, using a registry lookup. When it
 * is installed, its instance id and version are read as well. The status is posted to the server,
 * and the installed flag is published on a channel. Each loop iteration creates its own DI scope
 * for the registry listener, and posting creates another scope for the HTTP client service. A
 * report is posted only until the server accepts one, and after that only when it differs from the
 * last accepted report.
 */
using EndpointSecurity.Client.Config;
using EndpointSecurity.Client.Interface;

namespace EndpointSecurity.Client.Workers
{
    public class EsetWorker(IEsetInstalledChannel esetInstalledChannel, ILogger<EsetWorker> logger, IServiceProvider serviceProvider) : BackgroundService
    {
        private readonly IEsetInstalledChannel _esetInstalledChannel = esetInstalledChannel;
        private readonly ILogger<EsetWorker> _logger = logger;
        private readonly IServiceProvider _serviceProvider = serviceProvider;
        /// <summary>
        /// Stays true until a post succeeds, so every cycle posts until the server has accepted at
        /// least one report.
        /// </summary>
        private bool _firstRun = true;
        /// <summary>
        /// Holds the last report the server accepted, which is compared field by field to skip
        /// repeated posts.
        /// </summary>
        private ClientInfo _lastEsetReport = new();
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Starting ESET Worker");

            TimeSpan delayTime = TimeSpan.FromSeconds(60);
            while (!stoppingToken.IsCancellationRequested)
            {
                using var scope = _serviceProvider.CreateScope();
                try
                {
                    var registryEventListener = scope.ServiceProvider.GetRequiredService<IRegistryEventListener>();
                    bool isEsetInstalled = registryEventListener.IsSoftwareInstalled("ESET Management Agent");
                    if (isEsetInstalled)
                    {
                        (Guid esetId, string esetRemoteAgentVersion) = registryEventListener.GetEsetInformation();
                        await PostUpdateToServer(isEsetInstalled, esetId, esetRemoteAgentVersion, stoppingToken);
                    }
                    else
                    {
                        // A missing agent is reported with an empty Guid and an empty version.
                        // Once one such report is accepted, later not-installed cycles compare
                        // equal to it and are not posted again.
                        await PostUpdateToServer(isEsetInstalled, Guid.Empty, string.Empty, stoppingToken);
                    }
                    // Written every cycle, whether the post was skipped, failed or succeeded,
                    // because the result of PostUpdateToServer is not checked.
                    await _esetInstalledChannel.Writer.WriteAsync(isEsetInstalled, stoppingToken);
                    await Task.Delay(delayTime, stoppingToken);
                }
                catch (TaskCanceledException)
                {
                    // A Task.Delay cancelled by stoppingToken throws TaskCanceledException, which
                    // ends the loop without logging.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error in ESET Worker. Error: {error}", ex.Message);
                    // After any other error, the loop waits the full interval before trying again.
                    await Task.Delay(delayTime, stoppingToken);
                }
            }
        }
        /// <summary>
        /// Returns true only when the server accepted the report. Example: after an accepted report
        /// (installed, id X, version V), a cycle with the same three values returns false without
        /// posting, while a change to version V2 posts again.
        /// </summary>
        private async Task<bool> PostUpdateToServer(bool isInstalled, Guid esetId, string esetRemoteAgentVersion, CancellationToken token = default)
        {
            if (!_firstRun && (isInstalled == _lastEsetReport.IsEsetInstalled && esetId == _lastEsetReport.ProductInstanceId && esetRemoteAgentVersion == _lastEsetReport.ProductVersion))
            {
                _logger.LogDebug("Class={class}, Message={message}, IsEsetInstalled={isEsetInstalled}, EsetId={esetId}, EsetVersion={esetVersion}", nameof(EsetWorker), "Same report as last time, not sending to shore", isInstalled, esetId, esetRemoteAgentVersion);
                return false;
            }

            if (isInstalled)
            {
                _logger.LogInformation("Found ESET ProductInstanceId: {esetProductId}", esetId);
                _logger.LogInformation("Found ESET Remote Management Agent Version: {esetVersion}", esetRemoteAgentVersion);
            }
            else
            {
                _logger.LogInformation("ESET is not installed");
            }

            try
            {
                ClientInfo body = new()
                {
                    IsEsetInstalled = isInstalled,
                    ProductVersion = esetRemoteAgentVersion,
                    ProductInstanceId = esetId,
                };
                using var scope = _serviceProvider.CreateScope();
                var httpClientService = scope.ServiceProvider.GetRequiredService<IEndpointHttpClientService>();
                // State is updated only on success, so a post that fails or throws leaves the last
                // accepted report in place and the next cycle tries again.
                if (await httpClientService.PostClientUpdate(body, token))
                {
                    _logger.LogInformation("ESET status successfully sent to shore");
                    _firstRun = false;
                    _lastEsetReport = body;
                    return true;
                }
                    
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions from the post are logged and turned into false, so they do not reach
                // the catch in ExecuteAsync.
                _logger.LogError("Class={class}, Message={message}, IsEsetInstalled={isEsetInstalled}, EsetId={esetId}, EsetVersion={esetVersion}, Error={error}", nameof(EsetWorker), "Error when posting update to shore", isInstalled, esetId, esetRemoteAgentVersion, ex.Message);
                return false;
            }
        }
    }
}
