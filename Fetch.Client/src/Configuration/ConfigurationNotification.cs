/*
 * MediatR handlers for platform client events. A notification whose topic is
 * GarratoSyslogCollector.ConfigChanged makes ConfigurationContext reload its configuration, and
 * any other topic is ignored. A connection-opened event is only logged.
 */
using LanvoTec.Messages;
using MediatR;

namespace Fetch.Client.Configuration
{
    public class ConfigurationNotification : INotificationHandler<LanvoTecNotification>, INotificationHandler<LanvoTecConnectionOpened>
{
        private readonly ILogger<ConfigurationNotification> _logger;
        private readonly ConfigurationContext _configurationService;

        public ConfigurationNotification(ILogger<ConfigurationNotification> logger, ConfigurationContext configurationService)
        {
            _logger = logger;
            _configurationService = configurationService;
        }

        public async Task Handle(LanvoTecNotification notification, CancellationToken cancellationToken)
        {
            // Exact, case-sensitive string match on the topic.
            if (notification.Topic == "GarratoSyslogCollector.ConfigChanged")
            {
                _logger.LogInformation("Received config change notification from platform client");
                await _configurationService.FetchConfig(cancellationToken);
            }
        }

        public async Task Handle(LanvoTecConnectionOpened notification, CancellationToken cancellationToken)
        {
            // Yields so the handler returns an incomplete task before it logs.
            await Task.Yield();
            _logger.LogInformation("Connected to platform client");
        }
    }
}
