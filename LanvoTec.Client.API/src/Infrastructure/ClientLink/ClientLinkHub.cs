using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.Messages;
using MediatR;
using Microsoft.AspNetCore.SignalR;

namespace LanvoTec.Client.API.Infrastructure.ClientLink
{
    /// <summary>
    /// The hub local clients connect to; a client's user id is its client name
    /// (ClientNameUserIdProvider).
    /// </summary>
    public class ClientLinkHub : Hub<IClientNotification>
    {
        private readonly IMediator _mediator;

        public ClientLinkHub(IMediator mediator)
        {
            _mediator = mediator;
        }

        public override async Task OnConnectedAsync()
        {
            await base.OnConnectedAsync();

            if (!string.IsNullOrEmpty(Context.UserIdentifier))
            {
                await _mediator.Publish(new ClientConnectedMessage { ClientName = Context.UserIdentifier });
            }
        }
    }
}
