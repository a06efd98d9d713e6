using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.ClientLink;
using LanvoTec.Client.API.Infrastructure.Messages;
using LanvoTec.Messages;
using MediatR;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers
{
    /// <summary>
    /// Passes the ship's active carrier, live-link topic "CarrierChanged" with a
    /// {providerId, providerName, configuredProviders} body, to every client as CarrierChanged.
    /// </summary>
    public class ClientCarrierChangedPublisher : INotificationHandler<LiveLinkNotificationMessage>
    {
        private readonly IHubContext<ClientLinkHub, IClientNotification> _hubContext;
        private readonly ILogger<ClientCarrierChangedPublisher> _logger;

        public ClientCarrierChangedPublisher(IHubContext<ClientLinkHub, IClientNotification> hubContext, ILogger<ClientCarrierChangedPublisher> logger)
        {
            _hubContext = hubContext;
            _logger = logger;
        }

        public Task Handle(LiveLinkNotificationMessage notification, CancellationToken cancellationToken)
        {
            if (notification?.Topic != "CarrierChanged")
            {
                return Task.CompletedTask;
            }

            try
            {
                var carrierChanged = JsonSerializer.Deserialize<LanvoTecCarrierChanged>(notification.Message, JsonSerializerOptions.Web);
                return _hubContext.Clients.All.CarrierChanged(carrierChanged!);
            }
            catch (Exception exception)
            {
                _logger.LogError("An error occurred while converting carrier change message: {Error}", exception.Message);
                return Task.CompletedTask;
            }
        }
    }
}
