/*
 * Answers a newly connected local client with the current LiveLink status, so it need not wait for
 * the next change broadcast by the status provider.
 */
using LanvoTec.Client.API.Infrastructure.ClientLink;
using LanvoTec.Client.API.Infrastructure.Messages;
using MediatR;
using Microsoft.AspNetCore.SignalR;

namespace LanvoTec.Client.API.HostedServices.LiveLink.MessageHandlers;

public class ClientConnectedMessageHandler : INotificationHandler<ClientConnectedMessage>
{
    private readonly IHubContext<ClientLinkHub, IClientNotification> _hubContext;
    private readonly IConnectionStatusProvider _connectionStatusProvider;

    public ClientConnectedMessageHandler(IConnectionStatusProvider connectionStatusProvider, IHubContext<ClientLinkHub, IClientNotification> hubContext)
    {
        _connectionStatusProvider = connectionStatusProvider;
        _hubContext = hubContext;
    }

    public async Task Handle(ClientConnectedMessage notification, CancellationToken cancellationToken)
    {
        // Clients.User targets every connection of that user name; the status sent is the
        // provider's cached flag, not a fresh check.
        var client = _hubContext.Clients.User(notification.ClientName);
        if (client == null)
        {
            return;
        }

        await client.LiveLinkStatus(_connectionStatusProvider.IsConnected());
    }
}
