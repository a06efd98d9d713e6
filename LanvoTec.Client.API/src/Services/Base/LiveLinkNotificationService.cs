using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Services.Base
{
    /// <summary>
    /// Records each LiveLink notification in the client's debug log.
    /// </summary>
    public class LiveLinkNotificationService : ILiveLinkNotificationService
    {
        private readonly ILogger<LiveLinkNotificationService> _logger;

        public LiveLinkNotificationService(ILogger<LiveLinkNotificationService> logger)
        {
            _logger = logger;
        }

        public void Notify(string topic, string message)
        {
            _logger.LogDebug("LiveLink notification {topic}: {message}", topic, message);
        }
    }
}
