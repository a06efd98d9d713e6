/*
 * Reacts to an UpdatesAvailableMessage by logging it and calling SetUpdatesAvailable on the
 * injected UpdateSynchronizer. No update work runs inside the handler, which returns an already
 * completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using LanvoTec.Client.API.Infrastructure.Messages;
using LanvoTec.Client.API.HostedServices.UpdateServices;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers
{
    public class UpdatesAvailableMessageHandler : INotificationHandler<UpdatesAvailableMessage>
    {
        private readonly UpdateSynchronizer _updateSynchronizer;
        private readonly ILogger<UpdatesAvailableMessageHandler> _logger;

        public UpdatesAvailableMessageHandler(
            UpdateSynchronizer updateSynchronizer,
            ILogger<UpdatesAvailableMessageHandler> logger
        )
        {
            _updateSynchronizer = updateSynchronizer;
            _logger = logger;
        }

        public Task Handle(UpdatesAvailableMessage notification, CancellationToken cancellationToken)
        {
            _logger.LogInformation("Got request for updating services.");
            _updateSynchronizer.SetUpdatesAvailable();
            return Task.CompletedTask;
        }
    }
}
