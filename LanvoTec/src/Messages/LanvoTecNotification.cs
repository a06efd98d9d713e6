using MediatR;

namespace LanvoTec.Messages
{
    /// <summary>
    /// A notification pushed by the LanvoTec client over the client link: a topic and its message.
    /// </summary>
    public class LanvoTecNotification : INotification
    {
        public LanvoTecNotification(string topic, string? message)
        {
            Topic = topic;
            Message = message;
        }

        public string Topic { get; }
        public string? Message { get; }
    }

    public class LanvoTecConnectionOpened : INotification
    {
    }

    public class LanvoTecConnectionClosed : INotification
    {
    }

    public class LanvoTecCarrierChanged : INotification
    {
        public Guid ProviderId { get; set; }
        public string ProviderName { get; set; }
        public Guid[] ConfiguredProviders { get; set; } = Array.Empty<Guid>();
    }
}
