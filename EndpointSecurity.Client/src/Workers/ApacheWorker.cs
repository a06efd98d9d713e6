/*
 * Keeps the Apache proxy service in the state its configuration asks for, on Windows only. Every
 * 30 seconds it reapplies the proxy configuration and then starts or stops the service depending
 * on IsProxyEnabled. The wait is linked to the service's config-changed token, so a configuration
 * change cuts the delay short.
 */
using System.Runtime.InteropServices;
using EndpointSecurity.Client.Interface;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EndpointSecurity.Client.Workers;

internal class ApacheWorker : BackgroundService
{
  private readonly ILogger<ApacheWorker> _logger;
  private readonly IApacheService _apacheService;

  public ApacheWorker(IApacheService apacheService, ILogger<ApacheWorker> logger)
  {
    _apacheService = apacheService;
    _logger = logger;
  }

  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      throw new InvalidOperationException("Tried to monitor windows service on non-windows platform");

    _logger.LogInformation($"Starting Proxy Worker with configuration - Proxy enabled: {_apacheService.IsProxyEnabled}");

    var delayTime = TimeSpan.FromSeconds(30);

    while (!stoppingToken.IsCancellationRequested)
    {
      try
      {
        // A new linked source is made on each pass, so the wait uses the change token current at
        // that moment. The using disposes it at the end of the pass.
        using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, _apacheService.GetConfigChangedToken());

        _logger.LogDebug($"Checking if proxy is running. Using configuration - Proxy enabled: {_apacheService.IsProxyEnabled}");

        await _apacheService.SetProxyConfiguration(stoppingToken);
        if (_apacheService.IsProxyEnabled)
          await _apacheService.StartService(stoppingToken);
        else
          await _apacheService.StopService(stoppingToken);

        // Cancellation from either token lands in the empty catch below. On shutdown the loop
        // condition then ends the loop. On a config change the next pass starts at once.
        await Task.Delay(delayTime, combinedCts.Token);
      }
      catch (TaskCanceledException) { }
      catch (Exception exc)
      {
        _logger.LogError("Error occurred while monitoring proxy service. Got exception: {error}", exc.Message);
        // Error back-off waits only on the stopping token, so config changes do not shorten it. If
        // shutdown happens during this wait, the cancellation escapes ExecuteAsync.
        await Task.Delay(delayTime, stoppingToken);
      }
    }
  }

  public override Task StopAsync(CancellationToken cancellationToken)
  {
    return base.StopAsync(cancellationToken);
  }
}
