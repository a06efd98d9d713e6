using LanvoTec.Client.API.Repositories;
using LanvoTec.Client.API.Services.Base;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Services.Heartbeat;

/// <summary>
/// Once the installation is activated, reports its runtime information to the cloud every 10
/// minutes and records its OS type, which key rotation waits for.
/// </summary>
public class HeartbeatService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<HeartbeatService> _logger;

    public HeartbeatService(IServiceProvider serviceProvider, ILogger<HeartbeatService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();

        while (!stoppingToken.IsCancellationRequested)
        {
            var delay = TimeSpan.FromMinutes(10);
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var installationRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();

                if (await installationRepository.GetInstallation() == null)
                {
                    delay = TimeSpan.FromMinutes(1);
                }
                else
                {
                    var runtimeInfo = scope.ServiceProvider.GetRequiredService<IRuntimeInfoService>().GetRuntimeInfo();
                    await scope.ServiceProvider.GetRequiredService<IRuntimeInformationShoreReportService>().SendRuntimeInformation(runtimeInfo);
                    await installationRepository.SetOsType(runtimeInfo.OsType);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Unable to report runtime information: {message}", ex.Message);
                delay = TimeSpan.FromMinutes(1);
            }

            await Task.Delay(delay, stoppingToken);
        }
    }
}
