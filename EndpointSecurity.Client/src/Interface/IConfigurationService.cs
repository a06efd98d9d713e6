/*
 * Exposes the current proxy configuration and two ways to refresh it: from the local file or from
 * the remote service.
 */
using EndpointSecurity.Client.Config;

namespace EndpointSecurity.Client.Interface;

public interface IConfigurationService
{
    ProxyConfiguration Configuration { get; }

    Task UpdateFromLocal(CancellationToken cancellationToken);
    Task<bool> UpdateFromRemote(CancellationToken cancellationToken);
}
