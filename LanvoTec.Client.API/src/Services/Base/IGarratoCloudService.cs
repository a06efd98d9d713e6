using System;

namespace LanvoTec.Client.API.Services.Base
{
    /// <summary>
    /// The LanvoTec cloud's addresses; null where the configuration has none.
    /// </summary>
    public interface IGarratoCloudService
    {
        Uri? AuthenticationUrl();
        Uri? LiveLinkUrl();
        Uri? ClientApiUrl();
        Uri? UserPublicUrl();
        Uri? GetBaseUri();
        Uri? GetConnectionInfo(string protocol);
    }
}
