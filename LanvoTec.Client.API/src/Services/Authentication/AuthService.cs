using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Infrastructure.Exceptions;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Client.API.Services.Base;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Services.Authentication
{
    /// <summary>
    /// Gets the client token from the identity server with the installation's identity and
    /// password, and keeps it until it expires.
    /// </summary>
    public class AuthService : IAuthService
    {
        private readonly HttpClient _httpClient;
        private readonly AuthCoordinator _authCoordinator;
        private readonly TokenRepository _tokenRepository;
        private readonly InstallationRepository _installationRepository;
        private readonly IGarratoCloudService _garratoCloudService;
        private readonly ILogger<AuthService> _logger;

        public AuthService(HttpClient httpClient, AuthCoordinator authCoordinator, TokenRepository tokenRepository,
            InstallationRepository installationRepository, IGarratoCloudService garratoCloudService, ILogger<AuthService> logger)
        {
            _httpClient = httpClient;
            _authCoordinator = authCoordinator;
            _tokenRepository = tokenRepository;
            _installationRepository = installationRepository;
            _garratoCloudService = garratoCloudService;
            _logger = logger;
        }

        public async Task<ClientToken> GetClientToken()
        {
            return _tokenRepository.GetToken()
                ?? await _authCoordinator.RunExclusive(async () => _tokenRepository.GetToken() ?? await RequestToken());
        }

        public Task<ClientToken> ForceRefreshClientToken()
        {
            return _authCoordinator.RunExclusive(RequestToken);
        }

        private async Task<ClientToken> RequestToken()
        {
            var installation = await _installationRepository.GetInstallation()
                ?? throw new ClientDomainException("The installation is not activated yet.");
            var authenticationUrl = _garratoCloudService.AuthenticationUrl()
                ?? throw new SystemException("Missing configuration for the identity server. This is a fatal error.");

            _logger.LogInformation("Requesting a new client token.");
            var response = await _httpClient.PostAsync(new Uri(authenticationUrl, "connect/token"), new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["client_id"] = "LanvoTec.Client",
                ["username"] = installation.Identity,
                ["password"] = Encoding.UTF8.GetString(Convert.FromBase64String(installation.Password)),
            }));

            if (!response.IsSuccessStatusCode)
            {
                throw new ClientDomainException($"The identity server refused the client token: {(int)response.StatusCode} {response.ReasonPhrase}");
            }

            var token = (await response.Content.ReadFromJsonAsync<ClientToken>())!;
            _tokenRepository.SetToken(token);

            return token;
        }
    }
}
