/*
 * Outgoing HTTP handler that retries a request once with a fresh bearer token when the first
 * attempt returns 401. The token is force-refreshed through an IAuthService resolved from a new DI
 * scope. The same request message is then sent again with the updated Authorization header.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Services.Authentication;
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.Client.API.Infrastructure.Handlers 
{
    public class AuthHandler : DelegatingHandler
    {
        private IServiceProvider _serviceProvider;

        public AuthHandler(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // IAuthService is resolved from a scope that lives only for this refresh and is
                // disposed with it, rather than being held by the handler.
                using var scope = _serviceProvider.CreateScope();
                var authService = scope.ServiceProvider.GetRequiredService<IAuthService>();
                var clientToken = await authService.ForceRefreshClientToken();

                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", clientToken.ReferenceToken);
                // There is only one retry: a second 401 is returned to the caller unchanged.
                return await base.SendAsync(request, cancellationToken);
            }

            return response;
        }
    }
}
