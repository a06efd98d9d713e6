/*
 * Wraps calls to the server's client API. Each call builds a new HttpClient from the factory, sets
 * a bearer token, and fills in the server URL from lanvoTecClientService when none is set. Each
 * request runs under a policy that retries a 401 response twice, getting a forced new token each
 * time. Most methods pass the response to CheckForHttpErrors and let failures propagate.
 * PostEsetManagementStatus and PostNetworkInformation catch and log failures instead.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using LanvoTec.Extensions;
using LanvoTec.Services.DigitalPlaformClient;
using EndpointSecurity.Client.Config;
using EndpointSecurity.Client.Dtos;
using EndpointSecurity.Client.Enums;
using EndpointSecurity.Client.Interface;
using EndpointSecurity.Client.Model;
using Polly;
using Polly.Retry;

namespace EndpointSecurity.Client.Services;

public class EndpointHttpClientService(
    IHttpClientFactory httpClientFactory,
    ILanvoTecClientService lanvoTecClientService,
    ILogger<EndpointHttpClientService> logger)
    : IEndpointHttpClientService
{
    public async Task<ProxyConfiguration> GetConfig(CancellationToken stoppingToken)
    {
        var httpClient = await CreateHttpClient();
        var retryPolicy = CreateRetryPolicy(httpClient);
        

        var fullPath = httpClient.BaseAddress?.ToString() + "/api/v1/Installation/ClientConfiguration";
        // Only 401 responses are retried. Other status codes go straight on to CheckForHttpErrors,
        // and exceptions thrown by the send are not retried.
        var result = await retryPolicy.ExecuteAsync(() => httpClient.GetAsync(fullPath, stoppingToken));
        await result.CheckForHttpErrors();
        var config = await result.Content.ReadFromJsonAsync<ProxyConfiguration>(stoppingToken);
        // A JSON null body becomes a NullReferenceException rather than a null result.
        return config ?? throw new NullReferenceException(nameof(ProxyConfiguration));
    }

    public async Task<bool> PostClientUpdate(ClientInfo clientInfo, CancellationToken stoppingToken)
    {
        var httpClient = await CreateHttpClient();
        var retryPolicy = CreateRetryPolicy(httpClient);
        var fullPath = httpClient.BaseAddress?.ToString() + "/api/v1/Installation/ClientRegistration";
        var result = await retryPolicy.ExecuteAsync(() => httpClient.PostAsJsonAsync(fullPath, clientInfo, stoppingToken));
        await result.CheckForHttpErrors();
        return result.IsSuccessStatusCode;
    }

    public async Task<bool> PostApacheConfigStatus(ApacheServiceFailed statusChanged, CancellationToken stoppingToken)
    {
        var url = "/api/v1/ClientStatus/ApacheServiceStatus";
        var httpClient = await CreateHttpClient();
        var retryPolicy = CreateRetryPolicy(httpClient);
        var fullPath = httpClient.BaseAddress?.ToString() + url;
        var result = await retryPolicy.ExecuteAsync(() => httpClient.PostAsJsonAsync(fullPath, statusChanged, stoppingToken));
        await result.CheckForHttpErrors();
        return result.IsSuccessStatusCode;
    }

    public async Task<bool> PostEsetManagementStatus(EraAgentStatusDto status, CancellationToken cancellationToken)
    {
        var path = "/api/v2/ClientStatus/RemoteAgentStatus";
        
        try
        {
            var httpClient = await CreateHttpClient();
            var retryPolicy = CreateRetryPolicy(httpClient);

            var fullPath = httpClient.BaseAddress?.ToString() + path;
            // The response is not checked, so an error status from the server is neither logged
            // nor reported.
            var response = await retryPolicy.ExecuteAsync(() => httpClient.PostAsJsonAsync(fullPath, status, cancellationToken));
        }
        catch (ArgumentException ex)
        {
            logger.LogWarning("{actionName} - Argument error, with message=\"{Message}\"", nameof(PostEsetManagementStatus), ex.Message);
        }
        catch (HttpRequestException ex)
        {
            logger.LogWarning("{actionName} - Request failed with message=\"{Message}\"", nameof(PostEsetManagementStatus), ex.Message);

        }
        catch (Exception ex)
        {
            logger.LogError("{actionName} - Unexpected error in PostEsetManagementStatus. Error: {error}", nameof(PostEsetManagementStatus), ex.Message);
        }

        // Returns true in every case, including after a logged failure.
        return true;
    }

    public async Task<bool> PostClientPortStatus(PortStatusDto portStatus, CancellationToken cancellationToken)
    {
        var path = "/api/v1/Installation/ClientPortStatus";
        var httpClient = await CreateHttpClient();
        var retryPolicy = CreateRetryPolicy(httpClient);
        var fullPath = httpClient.BaseAddress?.ToString() + path;
        var result = await retryPolicy.ExecuteAsync(() => httpClient.PostAsJsonAsync(fullPath, portStatus, cancellationToken));
        await result.CheckForHttpErrors();
        return result.IsSuccessStatusCode;
    }

    public async Task<bool> PostEsetInstallationStatus(EsetDeploymentStatusDto status, CancellationToken cancellationToken)
    {
        var path = "/api/v2/Installation/ClientDeploymentStatus";
        var httpClient = await CreateHttpClient();
        var retryPolicy = CreateRetryPolicy(httpClient);
        var fullPath = httpClient.BaseAddress?.ToString() + path;
        var result = await retryPolicy.ExecuteAsync(() => httpClient.PostAsJsonAsync(fullPath, status, cancellationToken));
        await result.CheckForHttpErrors();
        return result.IsSuccessStatusCode;
    }

    /// <summary>
    /// This overload builds the DTO from its arguments and leaves ExitCode at its default; the
    /// overload below sets it.
    /// </summary>
    public async Task<bool> PostEsetInstallationStatus(EEsetInstallationStatus status, int downloadProgress, CancellationToken cancellationToken)
    {
        var postRequest = await PostEsetInstallationStatus(new EsetDeploymentStatusDto
        {
            Status = status,
            DownloadProgress = downloadProgress
        }, cancellationToken);
        return postRequest;
    }

    public async Task<bool> PostEsetInstallationStatus(EEsetInstallationStatus status, int downloadProgress, int exitCode, CancellationToken cancellationToken)
    {
        var postRequest = await PostEsetInstallationStatus(new EsetDeploymentStatusDto
        {
            Status = status,
            DownloadProgress = downloadProgress,
            ExitCode = exitCode
        }, cancellationToken);
        return postRequest;
    }

    public async Task<bool> PostNetworkInformation(IEnumerable<NetworkInformationDto> networkInfo, CancellationToken cancellationToken)
    {
        var path = "/api/v1/Installation/ClientNetwork/NetworkInformation";
        // Starts as false, so any caught failure returns false instead of throwing.
        var isSuccess = false;
        try
        {
            var httpClient = await CreateHttpClient();
            var retryPolicy = CreateRetryPolicy(httpClient);
            var fullPath = httpClient.BaseAddress?.ToString() + path;
            var result = await retryPolicy.ExecuteAsync(() => httpClient.PostAsJsonAsync(fullPath, networkInfo, cancellationToken));
            await result.CheckForHttpErrors();
            isSuccess = result.IsSuccessStatusCode;
        }
        catch (ArgumentException ex)
        {
            logger.LogWarning("{actionName} - Request failed, with message=\"{Message}\"", nameof(PostNetworkInformation),  ex.Message);
        }
        catch (HttpRequestException ex)
        {
            logger.LogWarning("{actionName} - Request failed with message=\"{Message}\"", nameof(PostNetworkInformation), ex.Message);
        }
        catch (Exception ex)
        {
            logger.LogError("{actionName} - Unexpected error in PostNetworkInformation. Error: {error}", nameof(PostNetworkInformation), ex.Message);
        }

        return isSuccess;
    }

    private async Task<string> GetToken(bool forceNew)
    {
        var token = await lanvoTecClientService.GetToken(forceNew);
        return token;
    }

    private async Task<HttpClient> CreateHttpClient()
    {
        // The cached token is used here; a forced refresh happens only inside the retry handler
        // after a 401.
        var token = await GetToken(forceNew: false);
        var httpClient = httpClientFactory.CreateClient();
        // The base address is assigned only when the factory's client has none.
        httpClient.BaseAddress ??= await lanvoTecClientService.GetServerUrl("es-client-public-api", false);
        httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", token);
        // HttpClient applies this timeout to each send separately, so every retry gets its own
        // five minutes.
        httpClient.Timeout = TimeSpan.FromMinutes(5);
        return httpClient;
    }
    
    /// <summary>
    /// A run of three 401 responses goes as follows. The first attempt fails. The handler then
    /// fetches a forced new token and waits 3 s before a second try, and does the same again before
    /// a third. The third 401 response is returned to the caller.
    /// </summary>
    private AsyncRetryPolicy<HttpResponseMessage> CreateRetryPolicy(HttpClient httpClient)
    {
        var retryPolicy =
            Policy
                .HandleResult<HttpResponseMessage>(x => x.StatusCode == HttpStatusCode.Unauthorized)
                .WaitAndRetryAsync(
                    2,
                    retry => TimeSpan.FromSeconds(3),
                    (exception, timeSpan, retry, ctx) =>
                    {
                        logger.LogDebug("Got unauthorized in get. Updating token....");
                        // The handler blocks on the token task and replaces the header on the same
                        // HttpClient the retried lambda uses, so the next attempt carries the new
                        // token.
                        var token = GetToken(forceNew: true);
                        httpClient.DefaultRequestHeaders.Authorization =
                            new AuthenticationHeaderValue("Bearer", token.Result);
                    });

        return retryPolicy;
    }
}
