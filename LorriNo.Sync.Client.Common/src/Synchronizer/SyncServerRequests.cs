using System.Net.Http.Headers;
using System.Net.Http.Json;
using LanvoTec.Services.DigitalPlaformClient;
using LorriNo.Sync.Client.Services.TokenService;

namespace LorriNo.Sync.Synchronizer;

internal static class SyncServerRequests
{
    /// <summary>
    /// Posts the body as JSON to the path on the Sync server's address, with the bearer token.
    /// </summary>
    public static async Task<HttpResponseMessage> PostToSyncServer<T>(this IHttpClientFactory httpClientFactory, string clientName,
        ILanvoTecClientService lanvoTecClientService, ITokenService tokenService, string path, T body, CancellationToken cancellationToken)
    {
        var urlBuilder = new UriBuilder(await lanvoTecClientService.GetServerAddress("http")) { Path = path };
        var client = httpClientFactory.CreateClient(clientName);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await tokenService.GetToken());
        return await client.PostAsJsonAsync(urlBuilder.Uri, body, cancellationToken);
    }

    public static async Task<string> ErrorText(this HttpResponseMessage response) =>
        $"{(int)response.StatusCode} {response.ReasonPhrase}: {await response.Content.ReadAsStringAsync()}";
}
