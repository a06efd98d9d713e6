using MediatR;

namespace LanvoTec.Client.API.Infrastructure.Messages
{
    public class ClientConnectedMessage : INotification
    {
        public string ClientName { get; set; } = null!;
    }
}
