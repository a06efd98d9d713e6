using System.Collections.Generic;
using MediatR;

namespace LanvoTec.Client.API.Infrastructure.Messages
{
    public enum ServiceControlAction
    {
        Start,
        Stop,
        Restart
    }

    public class ServiceControlMessage : INotification
    {
        public ServiceControlAction Action { get; set; }
        public List<string> ServiceNames { get; set; } = new();
    }
}
