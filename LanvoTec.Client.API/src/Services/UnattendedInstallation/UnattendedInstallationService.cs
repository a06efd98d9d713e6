using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Client.API.Exceptions;
using LanvoTec.Client.API.Infrastructure.HttpClientUtils;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Client.API.Services.UnattendedInstallation.Dto;

namespace LanvoTec.Client.API.Services.UnattendedInstallation
{
    /// <summary>
    /// Activates this installation at the cloud's client API with an activation code; no token
    /// exists before that.
    /// </summary>
    public class UnattendedInstallationService : IUnattendedInstallationService
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IGarratoCloudService _garratoCloudService;

        public UnattendedInstallationService(IHttpClientFactory httpClientFactory, IGarratoCloudService garratoCloudService)
        {
            _httpClientFactory = httpClientFactory;
            _garratoCloudService = garratoCloudService;
        }

        public async Task<ActivatedInstallationDto> ActivateInstallation(ActivateUnattendedInstallationDto request, CancellationToken cancellationToken)
        {
            var client = _httpClientFactory.CreateClientPublicHttpClient<IUnattendedInstallationService>(_garratoCloudService);
            var response = await client.PostAsJsonAsync("api/v1/Installation/Activate", request, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                throw new UnattendedActivationException($"The activation was refused: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync(cancellationToken)}");
            }

            return (await response.Content.ReadFromJsonAsync<ActivatedInstallationDto>(cancellationToken))!;
        }
    }
}
