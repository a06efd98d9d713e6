/*
 * Supplies access tokens by delegating to the LanvoTec client service, writing a debug log entry
 * before each request. GetToken passes false and RefreshToken passes true to that service's
 * GetToken. The returned task comes directly from that service without any further handling.
 */
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Services.TokenService
{
    public class DefaultTokenService : ITokenService
    {
        private readonly ILanvoTecClientService _lanvoTecClientService;
        private readonly ILogger<DefaultTokenService> _logger;

        public DefaultTokenService(ILanvoTecClientService lanvoTecClientService, ILogger<DefaultTokenService> logger)
        {
            _logger = logger;
            _lanvoTecClientService = lanvoTecClientService;
        }

        public Task<string> GetToken()
        {
            _logger.LogDebug("Getting access token from the LanvoTec");

            return _lanvoTecClientService.GetToken(false);
        }

        public Task<string> RefreshToken()
        {
            _logger.LogDebug("Refreshing access token from the LanvoTec");

            return _lanvoTecClientService.GetToken(true);
        }
    }
}
