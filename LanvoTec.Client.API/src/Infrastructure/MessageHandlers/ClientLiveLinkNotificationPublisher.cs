/*
 * Forwards every live-link notification to SignalR clients of ClientLinkHub by calling
 * NotifyClient with the topic and message. Without service names it broadcasts to all clients;
 * otherwise it targets only the users whose identifiers match the listed names.
 */
using LanvoTec.Client.API.Infrastructure.ClientLink;
using LanvoTec.Client.API.Infrastructure.Messages;
using MediatR;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers 
{
    public class ClientLiveLinkNotificationPublisher : INotificationHandler<LiveLinkNotificationMessage>
    {
        private readonly IHubContext<ClientLinkHub, IClientNotification> _hubContext;
        private readonly ILogger<ClientLiveLinkNotificationPublisher> _logger;

        public ClientLiveLinkNotificationPublisher(
            IHubContext<ClientLinkHub, IClientNotification> hubContext,
            ILogger<ClientLiveLinkNotificationPublisher> logger)
        {
            _hubContext = hubContext;
            _logger = logger;
        }

        public Task Handle(
            LiveLinkNotificationMessage notification, CancellationToken cancellationToken)
        {
            // The catch only covers exceptions thrown while the send is being started; the
            // returned task goes back to the caller, so its failures surface there.
            try 
            {
                // A null list and an empty list are treated alike, as a broadcast.
                if (notification.ServiceNames == null || !notification.ServiceNames.Any())
                {
                    return _hubContext.Clients.All.NotifyClient(notification.Topic, notification.Message);
                }

                return _hubContext.Clients.Users(notification.ServiceNames).NotifyClient(notification.Topic, notification.Message);
            }
            catch (Exception)
            {
                _logger.LogWarning("Could not send message {message} with topic {topic} and message to services {services}", notification.Topic, notification.Message, string.Join(", ", notification.ServiceNames));
                return Task.CompletedTask;
            }
        }
    }
}
