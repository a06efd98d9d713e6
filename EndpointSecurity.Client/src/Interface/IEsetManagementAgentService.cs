/*
 * Checks whether the EraAgentSvc service exists and runs, reads its controller status, starts it,
 * and gives a token for agent changes.
 */
using System.ServiceProcess;

namespace EndpointSecurity.Client.Interface;

public interface IEsetManagementAgentService
{
    bool DoesEraAgentSvcExist();
    bool IsEsetManagementAgentRunning();
    ServiceControllerStatus GetServiceControllerStatus();
    Task<bool> StartService(CancellationToken cancellationToken);
    CancellationToken GetAgentChangedToken();
}
