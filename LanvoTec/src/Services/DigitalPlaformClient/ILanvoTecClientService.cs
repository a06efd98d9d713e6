using System.Net;
using System.Text.Json.Nodes;
using DotNext;
using LanvoTec.Services.DigitalPlaformClient.Dto;

namespace LanvoTec.Services.DigitalPlaformClient
{
    /// <summary>
    /// The local LanvoTec client API: tokens, configurations, server addresses and installation
    /// information for the services on this machine.
    /// </summary>
    public interface ILanvoTecClientService
    {
        Task<string> GetToken(bool forceNew = false);

        /// <summary>
        /// The base URL of a named server service; an empty name gives the server itself.
        /// </summary>
        Task<Uri> GetServerUrl(string service, bool webSocket);

        Task<Uri> GetServerAddress(string protocol);

        /// <summary>
        /// The configurations of a service, keyed by task id.
        /// </summary>
        Task<Dictionary<Guid, JsonObject>> GetConfigs(string service);

        /// <summary>
        /// The configuration of a service; default when it has none.
        /// </summary>
        Task<T?> GetConfigs<T>(string service);

        Task<Guid> GetInstallationId(CancellationToken cancellationToken);

        Task PostDesktopNotification(NotificationDto notification, CancellationToken cancellationToken);

        Task ReportVersion(ServiceVersionDto serviceVersion, CancellationToken cancellationToken);

        Task ReportServiceStatus<T>(string serviceName, T status, CancellationToken cancellationToken);

        /// <summary>
        /// Requests target through the HTTP proxy at proxy: true when it answers with success,
        /// otherwise the status code it answered with.
        /// </summary>
        Task<Result<bool, HttpStatusCode>> TestHttpProxyConnection(Uri target, Uri proxy);
    }
}
