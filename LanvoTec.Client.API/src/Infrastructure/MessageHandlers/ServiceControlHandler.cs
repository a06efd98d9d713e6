/*
 * Starts, stops or restarts Windows services named in a ServiceControlMessage. A static semaphore
 * lets only one control message run at a time across all handler instances. Within a message, the
 * distinct service names are mapped to Windows service names and their actions run in parallel;
 * unknown names are logged and skipped. Cancellation ends the handler without logging, other
 * errors are logged, and the semaphore is released only if it was acquired.
 */
using LanvoTec.Client.API.Infrastructure.Messages;
using MediatR;
using Microsoft.Extensions.Logging;
using Serilog.Context;
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers 
{
    [SupportedOSPlatform("windows")]
    public class ServiceControlHandler : INotificationHandler<ServiceControlMessage>
    {
        private readonly ILogger<ServiceControlHandler> _logger;
        private readonly Services.HostServiceControl.IWindowsService _windowsService;
        /// <summary>
        /// The field is static, so every instance shares it; an initial and maximum count of 1
        /// makes it a mutual-exclusion lock.
        /// </summary>
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public ServiceControlHandler(
            Services.HostServiceControl.IWindowsService windowsService,
            ILogger<ServiceControlHandler> logger)
        {
            _windowsService = windowsService;
            _logger = logger;
        }

        public async Task Handle(ServiceControlMessage controlMessage, CancellationToken cancellationToken)
        {
            // This records whether WaitAsync succeeded. If the wait is cancelled first, the
            // finally block must not release a slot it never took, which would either throw or let
            // a second message in.
            var acquired = false;
            try
            {
                await _semaphore.WaitAsync(cancellationToken);
                acquired = true;
                
                // These Serilog properties tag every log entry written while this message is
                // handled and are removed on dispose.
                using var handler = LogContext.PushProperty("Handler", "ServiceControl", destructureObjects: false);
                using var logContext = LogContext.PushProperty("ServiceAction", controlMessage.Action, destructureObjects: false);
                
                _logger.LogInformation("Handle ServiceControl message with action {action}", controlMessage.Action);
                
                // Distinct keeps a service from getting the same action twice in parallel, e.g.
                // ["A", "A", "B"] runs two tasks.
                var ts = controlMessage.ServiceNames
                    .Distinct()
                    .Select(async serviceName => 
                    {
                        using var nameContext = LogContext.PushProperty("ClientName", serviceName, destructureObjects: false);
                        
                        var windowsServiceName = ConvertToWindowsServiceName(serviceName);
                        
                        if (windowsServiceName == null)                
                        {
                            _logger.LogWarning("Unknown service {service}", serviceName);
                            return;
                        }
                        
                        await PerformServiceAction(windowsServiceName, controlMessage.Action, cancellationToken);
                    });
                
                // Awaiting WhenAll rethrows only the first failure, which reaches the general
                // catch and is logged by its message only.
                await Task.WhenAll(ts);
            }
            catch (Exception ex) when (ex is OperationCanceledException or TaskCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error when handling ServiceControl message: {message}", ex.Message);
            }
            finally
            {
                if (acquired)
                {
                    _semaphore.Release();
                }
            }
        }
        
        private async Task PerformServiceAction(string serviceName, ServiceControlAction action, CancellationToken cancellationToken)
        {
            // Any action other than Start, Stop or Restart matches no case and does nothing.
            switch (action)
            {
                case ServiceControlAction.Start:
                    await _windowsService.Start(serviceName, cancellationToken);
                    break;                
                
                case ServiceControlAction.Stop:
                    await _windowsService.Stop(serviceName, cancellationToken);
                    break;                
                
                case ServiceControlAction.Restart:
                    await _windowsService.Restart(serviceName, cancellationToken);
                    break;
            }
        }
        
        private static string? ConvertToWindowsServiceName(string service)
        {
            // The lookup is exact and case-sensitive, e.g. "LorriNo.Move.Client" gives
            // "LorriNoMoveClient"; any other name returns null and the caller skips it.
            return service switch
            {
                "GarratoSyslogCollector.Client" => "GarratoFetchClient",
                "LorriNo.Move.Client" => "LorriNoMoveClient",
                "LorriNo.Sync.Client" => "LorriNoSyncClient",
                "GarratoProtect.Client" => "GarratoProtectClient",
                "GarratoIdentityManagement.Client" => "GarratoAccessClient",
                "LanvoTec.BlobService.Client" => "GarratoBlobServiceClient",
                "GarratoEndpointSecurity.Client" => "GarratoEndpointSecurityClient",
                "GarratoLinkTransfer.Client" => "GarratoLinkTransferClient",
                "GarratoConnectionSuiteTransmission.Client" => "GarratoTransmissionClient",
                "GarratoConnectionSuiteShipApi.Client" => "GarratoConnectionSuiteApi",
                _ => null
            };
        }
    }
}
