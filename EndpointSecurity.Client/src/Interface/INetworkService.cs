/*
 * Collects network information, compares a new set with an old one, posts it, and reads back or
 * saves the set that was last reported.
 */
using EndpointSecurity.Client.Model;

namespace EndpointSecurity.Client.Interface;

public interface INetworkService
{
    List<NetworkInformationDto> CollectNetworkInformation(CancellationToken cancellationToken);
    Task<bool> PostNetworkInformation(IEnumerable<NetworkInformationDto> networkInfo, CancellationToken cancellationToken);
    bool CheckNetworkInfoChanged(IEnumerable<NetworkInformationDto> newInfo, IEnumerable<NetworkInformationDto> oldInfo, CancellationToken cancellationToken);
    Task<List<NetworkInformationDto>> ReadPreviousNetworkInformationAsync(CancellationToken cancellationToken);
    Task<bool> SaveReportedNetworkInformationAsync(IEnumerable<NetworkInformationDto> networkInfo, CancellationToken cancellationToken);
}
