/*
 * Queries and starts the Windows service named EraAgentSvc through one shared ServiceController.
 * Each check first enumerates the installed services to confirm that the name exists, then
 * refreshes the controller before reading its status, because the controller caches status between
 * reads. StartService sends a start request, then polls once per second for up to 60 seconds until
 * the service reports Running. Errors are logged and returned as false or Stopped rather than
 * thrown.
 */
using System.ServiceProcess;
using System.Runtime.Versioning;
using EndpointSecurity.Client.Interface;
using Microsoft.Extensions.Logging;

namespace EndpointSecurity.Client.Processes;

[SupportedOSPlatform("windows")]
public class EsetManagementAgentService: IEsetManagementAgentService
{
    private const string _esetRemoteAgentSvc = "EraAgentSvc"; // main ESET Remote Administration agent service
    private readonly ILogger<ApacheService> _logger;
    private readonly CancellationTokenSource _esetManagementAgentChangedCts = new CancellationTokenSource();
    
    /// <summary>
    /// Shared by every method; its Status is current only after Refresh.
    /// </summary>
    public ServiceController esetManagementAgentService = new (_esetRemoteAgentSvc);
    
    public EsetManagementAgentService(ILogger<ApacheService> logger)
    {
        _logger = logger;
    }
    
    public bool DoesEraAgentSvcExist()
    {
        // Matches the name exactly and case-sensitively across all installed services.
        return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(_esetRemoteAgentSvc)); 
    }
    
    public bool IsEsetManagementAgentRunning()
    {
        if (!DoesEraAgentSvcExist())
        {
            return false;
        }

        try
        {
            esetManagementAgentService.Refresh();
            var status = esetManagementAgentService.Status;
            var serviceRunning = status == ServiceControllerStatus.Running;
            return serviceRunning;

        }
        catch (Exception ex)
        {
            _logger.LogError("An error occurred while checking {serviceName} service status. Got exception: {ex}", esetManagementAgentService.ServiceName, ex.Message);
            return false;
        }
    }
    
    /// <summary>
    /// A missing service and any error both come back as Stopped, so callers cannot tell them apart
    /// from a service that is really stopped.
    /// </summary>
    public ServiceControllerStatus GetServiceControllerStatus()
    {
        if (!DoesEraAgentSvcExist())
        {
            return ServiceControllerStatus.Stopped;
        }

        try
        {
            esetManagementAgentService.Refresh();
            return esetManagementAgentService.Status;

        }
        catch (Exception ex)
        {
            _logger.LogError("An error occurred while checking {serviceName} service status. Got exception: {ex}", esetManagementAgentService.ServiceName, ex.Message);
            return ServiceControllerStatus.Stopped;
        }
    }
    
    public async Task<bool> StartService(CancellationToken cancellationToken)
    {
        // False here also covers a service that is already running, so false does not mean the
        // agent is down.
        if (!DoesEraAgentSvcExist() || IsEsetManagementAgentRunning())
        {
            return false;
        }
        
        try
        {
            esetManagementAgentService.Start();
            // Cancellation during the wait throws from Task.Delay and lands in the catch below,
            // which returns false.
            var serviceStarted = await WaitForStatusAsync(cancellationToken);
            if (serviceStarted)
            {
                _logger.LogInformation("Eset Management Service - Status changed for service {serviceName}. New status: {status}", esetManagementAgentService.ServiceName,
                    esetManagementAgentService.Status);
            }
            else
            {
                _logger.LogError("Failed to wait for {serviceName} when starting the service.", esetManagementAgentService.ServiceName);
            }
            
            return serviceStarted;
        }
        catch (Exception e)
        {
            _logger.LogError("An error occurred while starting {serviceName} service. Error: {error}", esetManagementAgentService.ServiceName, e.Message);
            return false;
        }
    }
    
    /// <summary>
    /// Every caller gets the token of the same source created with this instance.
    /// </summary>
    public CancellationToken GetAgentChangedToken()
    {
        return _esetManagementAgentChangedCts.Token;
    }

    private async Task<bool> WaitForStatusAsync(CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        var timeout = TimeSpan.FromSeconds(60);
        
        esetManagementAgentService.Refresh();
        
        while (esetManagementAgentService.Status != ServiceControllerStatus.Running)
        {
            // Status is polled once per second, and the 60 seconds are measured in UTC wall-clock
            // time from the first check.
            if (DateTime.UtcNow - now > timeout)
            {
                return false;
            }

            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            esetManagementAgentService.Refresh();
        }

        return true;
    }
}
