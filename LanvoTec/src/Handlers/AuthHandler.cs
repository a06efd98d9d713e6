using System.Net;
using System.Net.Http.Headers;
using LanvoTec.Services.DigitalPlaformClient;

namespace LanvoTec.Handlers
{
    /// <summary>
    /// Sends each request with the LanvoTec client's bearer token. On a 401 response it forces a
    /// fresh token and resends the request once; the second response is returned whatever its
    /// status.
    /// </summary>
    public class AuthHandler : DelegatingHandler
    {
        private readonly ILanvoTecClientService _lanvoTecClientService;

        public AuthHandler(ILanvoTecClientService lanvoTecClientService)
        {
            _lanvoTecClientService = lanvoTecClientService;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _lanvoTecClientService.GetToken());
            var response = await base.SendAsync(request, cancellationToken);

            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return response;
            }

            response.Dispose();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _lanvoTecClientService.GetToken(forceNew: true));
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
