/*
 * Serves configuration over HTTP under the config route: per-service configuration text, cloud
 * endpoint addresses and client tokens. Each action hands off to one of three injected services
 * and wraps the result in a 200 response. Configuration for a fixed set of service names is
 * encrypted before it is returned. The four cloud endpoints are either returned together or the
 * request gets a 404.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.Exceptions;
using LanvoTec.Client.API.Model.Config.API;
using LanvoTec.Client.API.Services;
using LanvoTec.Utils;
using Helpers.ExceptionResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR.Protocol;
using LanvoTec.Client.API.Services.Authentication;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Client.API.Services.Heartbeat;
using System.Collections.Generic;

namespace LanvoTec.Client.API.Controllers
{
    [Route("config")]
    [ApiController]
    public class ConfigController : ControllerBase
    {
        private readonly IAuthService _authService;
        private readonly IGarratoCloudService _garratoCloudService;
        private readonly ILogger<ConfigController> _logger;
        private readonly LanvoTec.Client.API.Services.Config.IConfigService _configService;
        /// <summary>
        /// Service names whose configuration is encrypted before it is returned. The set uses the
        /// default string comparer, so matching is ordinal and case-sensitive: "LorriNo.Move"
        /// matches, "lorrino.move" does not.
        /// </summary>
        private static readonly HashSet<string> EncryptedServices = new()
        {
            "LorriNo.Move",
            "LorriNo.Sync"
        };

        public ConfigController(
            IAuthService authService, 
            IGarratoCloudService garratoCloudService, 
            ILogger<ConfigController> logger,
            LanvoTec.Client.API.Services.Config.IConfigService configService)
        {
            // Only the auth and cloud services are null-checked; the logger and config service are
            // stored as passed in.
            this._authService = authService ?? throw new ArgumentNullException(nameof(authService));
            this._garratoCloudService = garratoCloudService ?? throw new ArgumentNullException(nameof(garratoCloudService));
            this._logger = logger;
            this._configService = configService;
        }

        [HttpGet("service/{serviceName}")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> GetConfig(string serviceName)
        {
            _logger.LogInformation("Handling request for configuration");

            var config = await this._configService.GetConfigAsync(serviceName);

            // Plain text is returned when the service is not in the set, or when the configuration
            // is null, empty or whitespace, so blank results never reach the encryptor. For
            // example, "LorriNo.Sync" with a non-blank config goes on to be encrypted, while
            // "LorriNo.Sync" with a whitespace-only config is returned as-is.
            if (!EncryptedServices.Contains(serviceName) || string.IsNullOrWhiteSpace(config))
            {
                return Ok(config);
            }

            return Ok(CredentialEncryption.Encrypt(config));
        }

        [HttpGet("AuthServiceUrl")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(404)]
        public IActionResult GetAuthEndpoint()
        {
            _logger.LogInformation("Handling request for Identity Server Url.");

            var endpoint = this._garratoCloudService.AuthenticationUrl();

            // A missing URL is reported as 404 rather than as an empty 200.
            if (endpoint == null)
            {
                _logger.LogWarning("Request for Identity Server Url failed: {ErrorCode}.", HttpStatusCode.NotFound);
                return NotFound();
            }

            // The trailing slash of AbsoluteUri is kept here, unlike in the cloud-config action.
            return Ok(endpoint.AbsoluteUri);
        }

        /// <summary>
        /// Same action name as the overload below; the routes differ only by the service-name
        /// segment.
        /// </summary>
        [HttpGet("serviceEndpoint/")]
        public IActionResult GetServiceEndpoint()
        {
            return Ok(this._garratoCloudService.GetBaseUri() );
        }

        [HttpGet("serviceEndpoint/{serviceName}")]
        public async Task<IActionResult> GetServiceEndpoint(string serviceName)
        {
            return Ok(await this._configService.GetServiceEndpointAsync(serviceName));
        }

        [HttpGet("ServerAddress/{protocol}")]
        public IActionResult GetServerAddress(string protocol)
        {
            return Ok(this._garratoCloudService.GetConnectionInfo(protocol));
        }

        [HttpGet("cloud")]
        [ProducesResponseType(200, Type = typeof(CloudConfig))]
        [ProducesResponseType(404)]
        public ActionResult<CloudConfig> GetCloudConfig()
        {
            _logger.LogInformation("Handling request for Cloud Config.");

            var authenticationUrl = this._garratoCloudService.AuthenticationUrl();
            var livelinkUrl = this._garratoCloudService.LiveLinkUrl();
            var clientapiUrl = this._garratoCloudService.ClientApiUrl();
            var userapiUrl = this._garratoCloudService.UserPublicUrl();
            // If any one of the four URLs is null, the whole config is withheld with 404, so
            // callers never receive a partial set.
            if (authenticationUrl == null || livelinkUrl == null || clientapiUrl == null || userapiUrl == null)
            {
                return NotFound();
            }

            CloudEndpoint FormatUri(string description, Uri uri)
            {
                return new CloudEndpoint()
                {
                    Description = description,
                    Hostname = uri.Host,
                    Schema = uri.Scheme,
                    PortNumber = uri.Port,
                    Uri = uri.AbsoluteUri.TrimEnd('/')
                };
            }

            return Ok(new CloudConfig()
            {
                AuthenticationUrl = FormatUri("Identity Server", authenticationUrl),
                LiveLinkUrl = FormatUri("LiveLink API", livelinkUrl),
                ClientApiUrl = FormatUri("Client API", clientapiUrl),
                UserPublicUrl = FormatUri("User API", userapiUrl),
            });
        }

        /// <summary>
        /// The leading slash makes the route absolute, so it is served at /Token rather than under
        /// the config prefix.
        /// </summary>
        [HttpGet("/Token")]
        [ProducesResponseType(200, Type = typeof(string))]
        public async Task<IActionResult> GetToken()
        {
            _logger.LogInformation("Handling request for Token.");

            var tokenResult = await _authService.GetClientToken();
            return Ok( tokenResult.ReferenceToken);
        }

        /// <summary>
        /// Also absolute (/ForceNewToken); it uses the auth service's forced-refresh call instead
        /// of the normal token lookup.
        /// </summary>
        [HttpGet("/ForceNewToken")]
        [ProducesResponseType(200, Type = typeof(string))]
        public async Task<IActionResult> GetForceNewToken()
        {
            _logger.LogInformation("Handling request for force new Token.");

            var tokenResult = await _authService.ForceRefreshClientToken();
            return Ok(tokenResult.ReferenceToken);
        }

    }
}
