using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using DotNext;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using LanvoTec.Utils;

namespace LanvoTec.Services.DigitalPlaformClient
{
    /// <summary>
    /// Typed HttpClient whose BaseAddress is the local LanvoTec client API.
    /// </summary>
    public class LanvoTecClientService : ILanvoTecClientService
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

        private readonly HttpClient _httpClient;

        public LanvoTecClientService(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<string> GetToken(bool forceNew = false)
        {
            return GetString(forceNew ? "ForceNewToken" : "Token");
        }

        public async Task<Uri> GetServerUrl(string service, bool webSocket)
        {
            var url = new Uri(await GetString($"config/serviceEndpoint/{Uri.EscapeDataString(service)}"));
            if (!webSocket)
            {
                return url;
            }

            var builder = new UriBuilder(url) { Scheme = url.Scheme == Uri.UriSchemeHttps ? "wss" : "ws" };
            return builder.Uri;
        }

        public async Task<Uri> GetServerAddress(string protocol)
        {
            return new Uri(await GetString($"config/ServerAddress/{Uri.EscapeDataString(protocol)}"));
        }

        public async Task<Dictionary<Guid, JsonObject>> GetConfigs(string service)
        {
            return await GetConfigs<Dictionary<Guid, JsonObject>>(service) ?? new Dictionary<Guid, JsonObject>();
        }

        /// <summary>
        /// The API sends the configurations that carry credentials encrypted; they are decrypted here.
        /// </summary>
        public async Task<T?> GetConfigs<T>(string service)
        {
            var config = CredentialEncryption.Decrypt(await GetString($"config/service/{Uri.EscapeDataString(service)}"));
            return string.IsNullOrWhiteSpace(config) ? default : JsonSerializer.Deserialize<T>(config, Options);
        }

        public async Task<Guid> GetInstallationId(CancellationToken cancellationToken)
        {
            return Guid.Parse(await GetString("InstallationInfo/installationId", cancellationToken));
        }

        public async Task PostDesktopNotification(NotificationDto notification, CancellationToken cancellationToken)
        {
            using var response = await _httpClient.PostAsJsonAsync("DesktopNotification", notification, Options, cancellationToken);
            response.EnsureSuccessStatusCode();
        }

        public async Task ReportVersion(ServiceVersionDto serviceVersion, CancellationToken cancellationToken)
        {
            using var response = await _httpClient.PostAsJsonAsync("ServiceVersion", serviceVersion, Options, cancellationToken);
            response.EnsureSuccessStatusCode();
        }

        public async Task ReportServiceStatus<T>(string serviceName, T status, CancellationToken cancellationToken)
        {
            using var response = await _httpClient.PostAsJsonAsync($"ServiceStatus/{Uri.EscapeDataString(serviceName)}", status, Options, cancellationToken);
            response.EnsureSuccessStatusCode();
        }

        public async Task<Result<bool, HttpStatusCode>> TestHttpProxyConnection(Uri target, Uri proxy)
        {
            using var handler = new HttpClientHandler { Proxy = new WebProxy(proxy), UseProxy = true };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            try
            {
                using var response = await client.GetAsync(target, HttpCompletionOption.ResponseHeadersRead);
                return response.IsSuccessStatusCode
                    ? new Result<bool, HttpStatusCode>(true)
                    : new Result<bool, HttpStatusCode>(response.StatusCode);
            }
            catch (HttpRequestException ex)
            {
                return new Result<bool, HttpStatusCode>(ex.StatusCode ?? HttpStatusCode.ServiceUnavailable);
            }
            catch (TaskCanceledException)
            {
                return new Result<bool, HttpStatusCode>(HttpStatusCode.GatewayTimeout);
            }
        }

        /// <summary>
        /// The API answers a string as plain text, or as a JSON string when JSON was asked for.
        /// </summary>
        private async Task<string> GetString(string route, CancellationToken cancellationToken = default)
        {
            using var response = await _httpClient.GetAsync(route, cancellationToken);
            response.EnsureSuccessStatusCode();

            var text = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
            return text.StartsWith('"') ? JsonSerializer.Deserialize<string>(text)! : text;
        }
    }
}
