using System;
using Microsoft.Extensions.Configuration;

namespace LanvoTec.Client.API.Services.Base
{
    /// <summary>
    /// Reads the cloud addresses from the "GarratoCloud" configuration section; the address for a
    /// protocol from its "ConnectionInfo" subsection.
    /// </summary>
    public class GarratoCloudService : IGarratoCloudService
    {
        private readonly IConfigurationSection _configuration;

        public GarratoCloudService(IConfiguration configuration)
        {
            _configuration = configuration.GetSection("GarratoCloud");
        }

        public Uri? AuthenticationUrl() => GetUri("AuthenticationUrl");

        public Uri? LiveLinkUrl() => GetUri("LiveLinkUrl");

        public Uri? ClientApiUrl() => GetUri("ClientApiUrl");

        public Uri? UserPublicUrl() => GetUri("UserPublicUrl");

        public Uri? GetBaseUri() => GetUri("BaseUrl");

        public Uri? GetConnectionInfo(string protocol) => GetUri($"ConnectionInfo:{protocol}");

        private Uri? GetUri(string key)
        {
            var value = _configuration[key];
            return string.IsNullOrEmpty(value) ? null : new Uri(value);
        }
    }
}
