/*
 * Gets a host, checks its port status, and reports it along with the previous status;
 * ReadPreviousPortStatus and SaveReportedPortStatus load and store that earlier status.
 */
using EndpointSecurity.Client.Model;

namespace EndpointSecurity.Client.Interface;

public interface IPortStatusService
{
    Task<string> GetHost();
    Task<PortStatusDto> CheckPortStatus(string host);
    Task<bool> ReportPortStatus(PortStatusDto portStatus, PreviousPortStatus previous, CancellationToken cancellationToken = default);
    Task<PreviousPortStatus> ReadPreviousPortStatus();
    Task<bool> SaveReportedPortStatus(PortStatusDto portStatus);
}
