using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.HttpClientUtils;
using LanvoTec.Client.API.Services.Authentication;

namespace LanvoTec.Client.API.Services.Base
{
    /// <summary>
    /// Posts reports to the cloud's client API with the client token, on the named client of T.
    /// </summary>
    public abstract class ShoreReportService<T>
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IGarratoCloudService _garratoCloudService;
        private readonly IAuthService _authService;

        protected ShoreReportService(IHttpClientFactory httpClientFactory, IGarratoCloudService garratoCloudService, IAuthService authService)
        {
            _httpClientFactory = httpClientFactory;
            _garratoCloudService = garratoCloudService;
            _authService = authService;
        }

        protected async Task Post<TBody>(string path, TBody body)
        {
            var client = await _httpClientFactory.CreateClientPublicHttpClient<T>(_garratoCloudService, _authService);
            var response = await client.PostAsJsonAsync(path, body);
            response.EnsureSuccessStatusCode();
        }
    }
}
