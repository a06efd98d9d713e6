/*
 * Holds the current proxy configuration and refreshes it either from proxy-config.json on disk or
 * from the remote endpoint service. Whenever a newly read configuration is null-held or differs by
 * Equals from the held one, it replaces it and publishes a ConfigurationChangedEvent through
 * MediatR, resolved from a fresh DI scope. Remote updates also write the new configuration to the
 * same file the local path reads, so a later UpdateFromLocal sees the last remote value. The
 * file's directory comes from the optional Apache service, falling back to
 * Program.GetContentRoot().
 */
using EndpointSecurity.Client.Config;
using EndpointSecurity.Client.Interface;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EndpointSecurity.Client.Configuration
{
    public class ConfigurationService: IConfigurationService
    {
        private readonly ILogger<ConfigurationService> _logger;
        /// <summary>
        /// Optional; when it is null, both update methods take the content root from
        /// Program.GetContentRoot() instead.
        /// </summary>
        private readonly IApacheService? _apacheService;
        private readonly IServiceProvider _serviceProvider;
        private ProxyConfiguration _configuration;
        /// <summary>
        /// Guards reads and writes of _configuration so threads calling the update methods and
        /// readers of Configuration exchange a whole reference.
        /// </summary>
        private readonly object _configurationPadlock = new object();
        public ProxyConfiguration Configuration 
        {
            get
            {
                lock (_configurationPadlock)
                {
                    return _configuration;
                }
            }
            private set
            {
                lock (_configurationPadlock)
                {
                    _configuration = value;
                }
            }
        }

        public ConfigurationService(ILogger<ConfigurationService> logger,
            IServiceProvider serviceProvider, IApacheService? apacheService = null)
        {
            _logger = logger;
            _apacheService = apacheService;
            _serviceProvider = serviceProvider;
        }

        public async Task UpdateFromLocal(CancellationToken cancellationToken)
        {
            // The scope lives until the method returns, so the mediator resolved from it in
            // SendConfigurationChangedEvent stays valid while the publish is awaited.
            using var scope = _serviceProvider.CreateScope();
            var proxyConfig =
                JsonSerialization.ReadConfigFromFile(Path.Join(_apacheService?.GetContentRoot() ?? Program.GetContentRoot(),
                    "proxy-config.json"));
            // When the reader yields null, the held configuration is kept and no event is
            // published.
            if (proxyConfig is null)
            {
                return;
            }
            // The first successful load, when nothing is held yet, always publishes; an equal
            // configuration publishes nothing, so subscribers are not re-notified with the same
            // values.
            if (Configuration is null || !Configuration.Equals(proxyConfig))
            {
                _logger.LogDebug("Configuration was read from disk. Publishing new configuration");
                Configuration = proxyConfig;
                await SendConfigurationChangedEvent(scope, Configuration, cancellationToken);
            }
        }

        /// <summary>
        /// Returns true whenever the fetch and any follow-up steps finish, changed or not; any
        /// exception from fetching, publishing or writing the file yields false, and if it comes
        /// after the assignment the new configuration stays held.
        /// </summary>
        public async Task<bool> UpdateFromRemote(CancellationToken cancellationToken)
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var endpointHttpClientService = scope.ServiceProvider
                    .GetRequiredService<IEndpointHttpClientService>();
                var remoteConfiguration = await endpointHttpClientService.GetConfig(cancellationToken);
                _logger.LogDebug(
                    "Got configuration - Enabled: {ProxyEnabled}, Port: {ProxyPort}, InstallFromCloud: {DownloadAutomatically}, RouteThroughGarratoProxy: {RouteThroughGarratoProxy}",
                    remoteConfiguration.ProxyEnabled,
                    remoteConfiguration.ProxyPort,
                    remoteConfiguration.DownloadAutomatically,
                    remoteConfiguration.RouteThroughGarratoProxy);
                if (Configuration is null || !Configuration.Equals(remoteConfiguration))
                {
                    _logger.LogDebug("Configuration has changed. Publishing new configuration");
                    Configuration = remoteConfiguration;
                    await SendConfigurationChangedEvent(scope, remoteConfiguration, cancellationToken);
                    // Written only when the configuration changed, and only after subscribers have
                    // been notified.
                    JsonSerialization.WriteConfigToFile(
                        Path.Join(_apacheService?.GetContentRoot() ?? Program.GetContentRoot(), "proxy-config.json"), remoteConfiguration);
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged, not the stack trace.
                _logger.LogWarning("Failed to download Endpoint configuration from cloud service. Error: {error}",
                    e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies each configuration field into a new ConfigurationChangedEvent and publishes it
        /// with the caller's scope and token.
        /// </summary>
        private static async Task SendConfigurationChangedEvent(
            IServiceScope scope,
            ProxyConfiguration configuration, CancellationToken cancellationToken)
        {
            var mediator = scope.ServiceProvider.GetRequiredService<MediatR.IMediator>();
            //send message
            await mediator.Publish(new ConfigurationChangedEvent
            {
                ProxyEnabled = configuration.ProxyEnabled,
                ProxyPort = configuration.ProxyPort,
                DownloadAutomatically = configuration.DownloadAutomatically,
                EndpointSecurityUri = configuration.EndpointSecurityUri,
                EndpointSecurity32bitUri = configuration.EndpointSecurity32bitUri,
                ServerSecurityUri = configuration.ServerSecurityUri,
                RouteThroughGarratoProxy = configuration.RouteThroughGarratoProxy
            }, cancellationToken);
        }
    }
}
