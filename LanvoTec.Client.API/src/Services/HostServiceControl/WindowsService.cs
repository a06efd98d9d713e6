using System;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Services.HostServiceControl
{
    /// <summary>
    /// Starts, stops and restarts services through the Windows service control manager, waiting
    /// up to a minute for each state.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsService : IWindowsService
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(1);
        private readonly ILogger<WindowsService> _logger;

        public WindowsService(ILogger<WindowsService> logger)
        {
            _logger = logger;
        }

        public Task Start(string serviceName, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                using var service = new ServiceController(serviceName);
                if (service.Status != ServiceControllerStatus.Running)
                {
                    _logger.LogInformation("Starting service {service}", serviceName);
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, Timeout);
                }
            }, cancellationToken);
        }

        public Task Stop(string serviceName, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                using var service = new ServiceController(serviceName);
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    _logger.LogInformation("Stopping service {service}", serviceName);
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, Timeout);
                }
            }, cancellationToken);
        }

        public async Task Restart(string serviceName, CancellationToken cancellationToken)
        {
            await Stop(serviceName, cancellationToken);
            await Start(serviceName, cancellationToken);
        }
    }
}
