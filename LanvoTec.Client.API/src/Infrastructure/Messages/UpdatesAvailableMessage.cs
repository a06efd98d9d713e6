using MediatR;

namespace LanvoTec.Client.API.Infrastructure.Messages
{
    public class UpdatesAvailableMessage : INotification
    {
    }
}
