using System.Collections.Generic;
using MediatR;

namespace LanvoTec.Client.API.Infrastructure.Messages
{
    /// <summary>
    /// A LiveLink push; ServiceNames, when set, names the local clients it is meant for.
    /// </summary>
    public class LiveLinkNotificationMessage : INotification
    {
        public LiveLinkNotificationMessage(string topic, string message, List<string>? serviceNames)
        {
            Topic = topic;
            Message = message;
            ServiceNames = serviceNames;
        }

        public string Topic { get; }
        public string Message { get; }
        public List<string>? ServiceNames { get; }
    }
}
