/*
 * Applies installation changes announced over live link. Only the exact topic
 * "InstallationChanged" is handled. The message is deserialized into a ChangeInstallationDto and
 * passed to InstallationRepository.ChangeInstallation.
 */
using System;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using LanvoTec.Client.API.Infrastructure.Messages;
using System.Threading;
using LanvoTec.Data.Common.Json;
using LanvoTec.Client.API.Model;
using LanvoTec.Client.API.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers 
{
    public class InstallationChangedHandler : INotificationHandler<LiveLinkNotificationMessage>
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IJsonSerializer _jsonSerializer;

        private readonly ILogger<InstallationChangedHandler> _logger;

        public InstallationChangedHandler(
            IServiceProvider serviceProvider,
            IJsonSerializer jsonSerializer,
            ILogger<InstallationChangedHandler> logger)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            _jsonSerializer = jsonSerializer;
        }

        public async Task Handle(
            LiveLinkNotificationMessage notification, CancellationToken cancellationToken)
        {
            if (notification.Topic != "InstallationChanged")
            {
                return;
            }
            
            try
            {
                _logger.LogInformation("Changing installation name and blob storage location");
                var changeInstallationMessage = _jsonSerializer.Deserialize<ChangeInstallationDto>(notification.Message);

                // A new DI scope per message limits the repository, resolved as its concrete type,
                // to this call; it is disposed when Handle returns.
                using var scope = _serviceProvider.CreateScope();
                var installationRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();
                await installationRepository.ChangeInstallation(changeInstallationMessage);
            }
            catch (Exception e)
            {
                // Deserialization and repository errors are logged with the full exception and not
                // rethrown, so they do not propagate out of Handle.
                _logger.LogError(e, "Something went wrong when trying to update the installation");
            }
            
        }
    }
}
