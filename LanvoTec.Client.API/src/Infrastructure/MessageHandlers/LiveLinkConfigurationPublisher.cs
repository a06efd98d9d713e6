/*
 * Passes every live-link notification, whatever its topic, to ILiveLinkNotificationService.Notify
 * with its topic and message. The call is synchronous, so Handle returns an already completed
 * task.
 */
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.Messages;
using LanvoTec.Client.API.Services.Base;
using MediatR;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers 
{
    public class LiveLinkConfigurationPublisher : INotificationHandler<LiveLinkNotificationMessage>
    {
        private readonly ILiveLinkNotificationService _liveLinkNotificationService;

        public LiveLinkConfigurationPublisher(ILiveLinkNotificationService liveLinkNotificationService)
        {
            _liveLinkNotificationService = liveLinkNotificationService;
        }

        public Task Handle(
            LiveLinkNotificationMessage notification, CancellationToken cancellationToken)
        {
            _liveLinkNotificationService.Notify(notification.Topic, notification.Message);
            return Task.CompletedTask;
        }
    }
}
