using System.Net.Http.Headers;
using System.Net.Http.Json;
using LanvoTec.Services.DigitalPlaformClient;
using LorriNo.Move.Client.Services.MoveServer.Dto;

namespace LorriNo.Move.Client.Services.MoveServer
{
    /// <summary>
    /// Sends JSON to the move server with the client's bearer token; a request about one package
    /// carries its id as CorrelationId.
    /// </summary>
    public class HttpClientHelper : IHttpClientHelper
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILanvoTecClientService _lanvoTecClientService;

        public HttpClientHelper(IHttpClientFactory httpClientFactory, ILanvoTecClientService lanvoTecClientService)
        {
            _httpClientFactory = httpClientFactory;
            _lanvoTecClientService = lanvoTecClientService;
        }

        public Task<HttpResponseMessage> Acknowledge(AcknowledgeDto acknowledgement, string url, CancellationToken stoppingToken)
            => SendAsync(HttpMethod.Post, url, JsonContent.Create(acknowledgement), acknowledgement.PackageId, stoppingToken);

        public Task<HttpResponseMessage> GetMetaInformation(Guid guid, string url, CancellationToken stoppingToken)
            => SendAsync(HttpMethod.Get, url, null, guid, stoppingToken);

        public Task<HttpResponseMessage> PostMetaInformation(PackageDto package, string url)
            => SendAsync(HttpMethod.Post, url, JsonContent.Create(package), package.Guid, CancellationToken.None);

        public Task<HttpResponseMessage> ReportTaskErrors(IEnumerable<ErrorFileDto> fileErrorsDto, string url, CancellationToken cancellationToken)
            => SendAsync(HttpMethod.Post, url, JsonContent.Create(fileErrorsDto), null, cancellationToken);

        public Task<HttpResponseMessage> ReportTaskErrors(IEnumerable<TaskErrorDto> taskErrorsDto, string url, CancellationToken cancellationToken)
            => SendAsync(HttpMethod.Post, url, JsonContent.Create(taskErrorsDto), null, cancellationToken);

        public Task<HttpResponseMessage> AcknowledgePackageCancelled(PackageCancelledDto request, string url, CancellationToken stoppingToken)
            => SendAsync(HttpMethod.Post, url, JsonContent.Create(request), request.PackageId, stoppingToken);

        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent content, Guid? correlationId, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(method, url) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _lanvoTecClientService.GetToken());
            if (correlationId.HasValue)
            {
                request.Headers.Add("CorrelationId", correlationId.Value.ToString("N"));
            }

            var client = _httpClientFactory.CreateClient(nameof(IMoveServerService));
            return await client.SendAsync(request, cancellationToken);
        }
    }
}
