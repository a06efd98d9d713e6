/*
 * Extension methods on IHttpClientFactory that build a named HttpClient for the client API. Both
 * overloads take the client name from the type argument's simple name. Both set the base address
 * from the cloud service's ClientApiUrl and throw a SystemException when it is null. The async
 * overload also fetches a client token and sets it as the default bearer header.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using LanvoTec.Client.API.Services.Authentication;
using LanvoTec.Client.API.Services.Base;

namespace LanvoTec.Client.API.Infrastructure.HttpClientUtils
{
    public static class ConfigureHttpClient
    {
        /// <summary>
        /// Formats the httpClient with clientLink api connection and identity.
        /// </summary>
        /// <param name="httpClientFactory">The http client factory.</param>
        /// <param name="garratoCloudService">The cloud configuration service.</param>
        /// <param name="authService">The auth service.</param>
        /// <returns>The httpClient.</returns>
        public static async Task<HttpClient> CreateClientPublicHttpClient<T>(
            this IHttpClientFactory httpClientFactory,
            IGarratoCloudService garratoCloudService,
            IAuthService authService)
        {
            // The client is named after the type, e.g. T = LanvoTecRetrieveLogsHandler gives the
            // name "LanvoTecRetrieveLogsHandler", so configuration registered under that name
            // applies.
            var client = httpClientFactory.CreateClient(typeof(T).Name);
            var clientApiUri = garratoCloudService.ClientApiUrl();
            
            // The URL is checked before the token is requested, so a missing URL fails without
            // contacting the auth service.
            if (clientApiUri == null)
            {
                throw new SystemException("Missing configuration for configuration API. This is a fatal error.");
            }

            var token = await authService.GetClientToken();
                
            client.BaseAddress = clientApiUri;
            // Default headers go with every request from this client instance, so the token stays
            // fixed for the client's lifetime unless replaced.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.ReferenceToken);
            
            return client;
        }
        
        public static HttpClient CreateClientPublicHttpClient<T>(
            this IHttpClientFactory httpClientFactory,
            IGarratoCloudService garratoCloudService)
        {
            var client = httpClientFactory.CreateClient(typeof(T).Name);
            var clientApiUri = garratoCloudService.ClientApiUrl();
            
            if (clientApiUri == null)
            {
                throw new SystemException("Missing configuration for configuration API. This is a fatal error.");
            }
                
            // No Authorization header is set here; callers of this overload add authentication
            // themselves if they need it.
            client.BaseAddress = clientApiUri;
            
            return client;
        }
    }
}
