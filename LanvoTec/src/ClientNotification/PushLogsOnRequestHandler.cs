using System.Net.Http.Headers;
using System.Net.Http.Json;
using LanvoTec.Messages;
using LanvoTec.Services.ClientLoggingService.Dto;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Utils;
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LanvoTec.ClientNotification
{
    /// <summary>
    /// When the server asks for this service's logs, sends the JSON log lines of the asked window to
    /// the client logging API, as the LanvoTec client does for its own. Failures are logged only.
    /// </summary>
    public class PushLogsOnRequestHandler : INotificationHandler<LanvoTecRetrieveLogs>
    {
        private const string PublishRoute = "api/dp-client-logging-public-api/v1/clientLogs/publish";

        private readonly ClientNotificationOptions _options;
        private readonly ILanvoTecClientService _lanvoTecClientService;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<PushLogsOnRequestHandler> _logger;

        public PushLogsOnRequestHandler(IOptions<ClientNotificationOptions> options, ILanvoTecClientService lanvoTecClientService,
            IHttpClientFactory httpClientFactory, ILogger<PushLogsOnRequestHandler> logger)
        {
            _options = options.Value;
            _lanvoTecClientService = lanvoTecClientService;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        public async Task Handle(LanvoTecRetrieveLogs notification, CancellationToken cancellationToken)
        {
            if (notification.ServiceName != _options.ClientName)
            {
                return;
            }

            try
            {
                var logs = new ClientLogs
                {
                    ServiceName = notification.ServiceName,
                    Start = notification.Start,
                    Length = notification.Length,
                    LogLines = RetrieveLogHelper.GetLogs(notification, RetrieveLogHelper.GetFiles(notification)).ToList()
                };

                var serverAddress = await _lanvoTecClientService.GetServerAddress("http");
                using var httpClient = _httpClientFactory.CreateClient(nameof(PushLogsOnRequestHandler));
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await _lanvoTecClientService.GetToken());

                using var response = await httpClient.PostAsJsonAsync(new Uri(serverAddress, PublishRoute), logs, cancellationToken);
                response.EnsureSuccessStatusCode();
                _logger.LogInformation("Sent {Count} log lines to the server", logs.LogLines.Count);
            }
            catch (Exception e)
            {
                _logger.LogWarning("Failed to send logs to the server: {ErrorMessage}", e.Message);
            }
        }
    }
}
