/*
 * Holds the current FetchConfig from the platform client and signals each change through a
 * cancellation token. FetchConfig loads the configuration in a fresh DI scope and replaces the
 * stored value only when it differs by Equals. On a change it installs a new token source before
 * cancelling the old one. Anyone watching NewConfigurationToken gets one cancellation per change
 * and reads a fresh token afterward. Any failure is logged and the previous configuration stays in
 * place.
 */
using LanvoTec.Services.DigitalPlaformClient;
using Fetch.Client.Model;

namespace Fetch.Client.Configuration
{
    public class ConfigurationContext
    {
        private readonly ILogger<ConfigurationContext> _logger;
        private readonly IServiceProvider _serviceProvider;
        private FetchConfig _configuration;
        private CancellationTokenSource _newConfigCts;

        public CancellationToken NewConfigurationToken => _newConfigCts.Token;
        public FetchConfig FetchConfiguration => _configuration;

        public ConfigurationContext(ILogger<ConfigurationContext> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            _configuration = new FetchConfig();
            _newConfigCts = new();
        }

        public async Task FetchConfig(CancellationToken cancellationToken)
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var platformClientService = scope.ServiceProvider.GetRequiredService<ILanvoTecClientService>();
                // A null result becomes a default FetchConfig, so a missing configuration is
                // compared against defaults rather than null.
                var newConfiguration = await platformClientService.GetConfigs<Model.FetchConfig>("GarratoSyslogCollector") ?? new Model.FetchConfig();

                if (!_configuration.Equals(newConfiguration))
                {
                    _logger.LogInformation("Configuration has changed. Refreshing..");
                    _configuration = newConfiguration;
                    // The new source is installed before the old one is cancelled, so cancellation
                    // callbacks that reread NewConfigurationToken get the fresh, uncancelled
                    // token.
                    var oldConfigCts = _newConfigCts;
                    _newConfigCts = new();
                    oldConfigCts.Cancel();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get configuration from platform client");
            }
        }
    }
}
