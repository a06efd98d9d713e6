/*
 * Handles configuration-changed notifications published through MediatR. Each notification is
 * passed to the Apache service, its proxy settings are logged, and the same event object is then
 * written to the settings channel for other readers. A boolean flag makes this instance skip a
 * notification that arrives while an earlier one is still being handled.
 */
using EndpointSecurity.Client.Configuration;
using EndpointSecurity.Client.Interface;
using MediatR;

namespace EndpointSecurity.Client.Processes
{
    public class ApacheConfigurationNotifier : INotificationHandler<ConfigurationChangedEvent>
    {
        private readonly ILogger<ApacheConfigurationNotifier> _logger;
        private readonly IApacheService _apacheService;
        private readonly ISettingsChannel _settingsChannel;
        /// <summary>
        /// The flag is set before the work starts and cleared in the finally block, so it marks
        /// only a call in progress and is reset even when the work throws.
        /// </summary>
        private bool _working;
        public ApacheConfigurationNotifier(ILogger<ApacheConfigurationNotifier> logger, IApacheService apacheService, ISettingsChannel settingsChannel)
        {
            _logger = logger;
            _apacheService = apacheService;
            _settingsChannel = settingsChannel;
            _working = false;
        }

        public async Task Handle(ConfigurationChangedEvent Configuration, CancellationToken cancellationToken)
        {
            try
            {
                if (!_working)
                {
                    _working = true;
                    _apacheService.HandleConfiguration(Configuration, cancellationToken);
                    _logger.LogDebug($"New proxy configuration - Enabled: {Configuration.ProxyEnabled}, Port: {Configuration.ProxyPort}, RouteThroughGarratoProxy: {Configuration.RouteThroughGarratoProxy}");
                    // The channel write comes after HandleConfiguration returns, so a channel
                    // reader sees a configuration only after it has been passed to the Apache
                    // service.
                    await _settingsChannel.Writer.WriteAsync(Configuration, cancellationToken);
                }
            }
            finally
            {
                _working = false;
            }
        }
    }
}
