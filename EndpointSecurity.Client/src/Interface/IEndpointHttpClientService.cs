/*
 * Talks to the cloud endpoint service: fetches the proxy configuration and posts client, Apache,
 * agent, port, installation and network reports, each post returning a success flag.
 */
using EndpointSecurity.Client.Config;
using EndpointSecurity.Client.Dtos;
using EndpointSecurity.Client.Enums;
using EndpointSecurity.Client.Model;

namespace EndpointSecurity.Client.Interface;

public interface IEndpointHttpClientService
{
    /// <summary>
    /// ConfigurationService.UpdateFromRemote calls this and treats any exception it throws as a
    /// failed update.
    /// </summary>
    Task<ProxyConfiguration> GetConfig(CancellationToken stoppingToken);
    Task<bool> PostClientUpdate(ClientInfo clientInfo, CancellationToken stoppingToken);
    Task<bool> PostApacheConfigStatus(ApacheServiceFailed statusChanged, CancellationToken stoppingToken);
    Task<bool> PostEsetManagementStatus(EraAgentStatusDto status, CancellationToken cancellationToken);
    Task<bool> PostClientPortStatus(PortStatusDto portStatus, CancellationToken cancellationToken);
    Task<bool> PostEsetInstallationStatus(EsetDeploymentStatusDto status, CancellationToken cancellationToken);
    /// <summary>
    /// These overloads send a bare status with download progress, and the next one adds an exit
    /// code, instead of a full status DTO.
    /// </summary>
    Task<bool> PostEsetInstallationStatus(EEsetInstallationStatus status, int downloadProgress, CancellationToken cancellationToken);
    Task<bool> PostEsetInstallationStatus(EEsetInstallationStatus status, int downloadProgress, int exitCode, CancellationToken cancellationToken);
    Task<bool> PostNetworkInformation(IEnumerable<NetworkInformationDto> networkInformation, CancellationToken cancellationToken);
}
