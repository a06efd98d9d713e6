/*
 * Handles LanvoTec messages published through MediatR. Each opened connection, and either of two
 * configuration topics, makes the configuration service fetch settings from the remote side again.
 * A third topic collects network adapter information and posts it, using services resolved from a
 * fresh dependency-injection scope. Notifications with any other topic are ignored.
 */
using LanvoTec.Messages;
using EndpointSecurity.Client.Interface;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EndpointSecurity.Client.Configuration;

public class ConfigurationNotification : INotificationHandler<LanvoTecNotification>,
    INotificationHandler<LanvoTecConnectionOpened>
{
    private readonly ILogger<ConfigurationNotification> _logger;
    private readonly IConfigurationService _configurationService;
    private readonly IServiceProvider _serviceProvider;

    public ConfigurationNotification(ILogger<ConfigurationNotification> logger,
        IConfigurationService configurationService, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _configurationService = configurationService;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Topics are matched by exact, case-sensitive string comparison.
    /// </summary>
    public async Task Handle(LanvoTecNotification notification, CancellationToken cancellationToken)
    {
        if (notification.Topic == "GarratoEndpointSecurity.ClientProxyChanged")
        {
            _logger.LogInformation("Received config change notification from LanvoTec");
            await _configurationService.UpdateFromRemote(cancellationToken);
        }
        else if (notification.Topic == "GarratoEndpoint.ClientDeploy")
        {
            _logger.LogInformation("Received automatic deployment configuration change notification from LanvoTec");
            await _configurationService.UpdateFromRemote(cancellationToken);
        }
        else if (notification.Topic == "GarratoEndpoint.RenewNetworkInfo")
        {
            _logger.LogInformation("Received request to re-send network adapter information notification from LanvoTec");
            // The scope lets scoped services be resolved from this handler and disposes them when
            // the branch ends.
            using var scope = _serviceProvider.CreateScope();
            // If the interface is not registered, this throws NullReferenceException carrying the
            // interface name.
            var networkService = scope.ServiceProvider.GetService<INetworkService>() ?? throw new NullReferenceException(nameof(INetworkService));
            var networkInfo = networkService.CollectNetworkInformation(cancellationToken);
            var succeed = await networkService.PostNetworkInformation(networkInfo, cancellationToken);
        }
    }

    /// <summary>
    /// Refreshes the configuration each time the connection to LanvoTec opens.
    /// </summary>
    public async Task Handle(LanvoTecConnectionOpened notification, CancellationToken cancellationToken)
    {
        _logger.LogDebug($"Connection to LanvoTec opened");
        await _configurationService.UpdateFromRemote(cancellationToken);
    }
}
