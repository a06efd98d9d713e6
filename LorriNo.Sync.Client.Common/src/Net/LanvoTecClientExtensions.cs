/*
 * Builds a WebSocket URI from the platform's http server address by switching the scheme and
 * replacing the path.
 */
using LanvoTec.Services.DigitalPlaformClient;

namespace LorriNo.Sync.Client.Net
{
    public static class LanvoTecClientExtensions
    {
        public static async Task<Uri> GetWebSocketUri(this ILanvoTecClientService lanvoTecClientService, string path)
        {
            var serverAddressHttp = await lanvoTecClientService.GetServerAddress("http").ConfigureAwait(false);
            var urlBuilder = new UriBuilder(serverAddressHttp);
            urlBuilder.Scheme = urlBuilder.Scheme.ToLower() == "https" ? "wss" : "ws";
            urlBuilder.Path = path;
            return urlBuilder.Uri;
        }
    }
}
