using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.Exceptions;
using LanvoTec.Client.API.Infrastructure.HttpClientUtils;
using LanvoTec.Client.API.Services.Authentication;
using LanvoTec.Client.API.Services.Base;

namespace LanvoTec.Client.API.Services.Config
{
    /// <summary>
    /// Fetches a service's configurations and the base URL of a cloud service from the cloud's
    /// client API for this installation.
    /// </summary>
    public class ConfigService : IConfigService
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IGarratoCloudService _garratoCloudService;
        private readonly IAuthService _authService;

        public ConfigService(IHttpClientFactory httpClientFactory, IGarratoCloudService garratoCloudService, IAuthService authService)
        {
            _httpClientFactory = httpClientFactory;
            _garratoCloudService = garratoCloudService;
            _authService = authService;
        }

        public async Task<string> GetConfigAsync(string serviceName)
        {
            var response = await Get($"api/v1/Configuration/{Uri.EscapeDataString(serviceName)}", serviceName);
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> GetServiceEndpointAsync(string serviceName)
        {
            var response = await Get($"api/v1/ServiceEndpoint/{Uri.EscapeDataString(serviceName)}", serviceName);
            return (await response.Content.ReadFromJsonAsync<string>())!;
        }

        private async Task<HttpResponseMessage> Get(string path, string serviceName)
        {
            var client = await _httpClientFactory.CreateClientPublicHttpClient<IConfigService>(_garratoCloudService, _authService);
            var response = await client.GetAsync(path);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new ClientDomainException($"Unknown service {serviceName}.");
            }

            response.EnsureSuccessStatusCode();
            return response;
        }
    }
}
