/*
 * Every 60 seconds this worker checks whether the ESET management agent service exists and is
 * running, and keeps a status value for it. A stopped agent is restarted after a five-minute grace
 * period. Status is sent to the server only when it differs from the last one successfully
 * reported. The wait is linked to the agent-changed token, so a change triggers an earlier check.
 * The check methods set _currentEraAgentStatus, and PostRemoteAgentStatus compares it with
 * _lastEraAgentStatusReported.
 */
using System.Runtime.Versioning;
using EndpointSecurity.Client.Dtos;
using EndpointSecurity.Client.Enums;
using EndpointSecurity.Client.Interface;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EndpointSecurity.Client.Workers;

[SupportedOSPlatform("windows")]
internal class EsetManagementAgentWorker : BackgroundService
{
  private readonly ILogger<EsetManagementAgentWorker> _logger;
  private readonly IEsetManagementAgentService _esetManagementAgentService;
  private readonly IServiceProvider _serviceProvider;

  /// <summary>
  /// Updated only after a successful post, so a failed post is retried on the next call. Both
  /// fields start as Unknown, so nothing is posted until the status changes.
  /// </summary>
  private EEraAgentSvcStatus _lastEraAgentStatusReported;
  private EEraAgentSvcStatus _currentEraAgentStatus;
  /// <summary>
  /// Records when a stop was first seen. It drives the five-minute restart delay.
  /// </summary>
  private DateTime _eraReportedStoppedTime;

  public EsetManagementAgentWorker(IEsetManagementAgentService esetManagementAgentService, ILogger<EsetManagementAgentWorker> logger, IServiceProvider serviceProvider)
  {
    _esetManagementAgentService = esetManagementAgentService;
    _logger = logger;
    _serviceProvider = serviceProvider;
    _lastEraAgentStatusReported = EEraAgentSvcStatus.Unknown;
    _currentEraAgentStatus = EEraAgentSvcStatus.Unknown;
  }

  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    _logger.LogInformation("Starting ESET Management Agent Worker");

    var delayTime = TimeSpan.FromSeconds(60);

    while (!stoppingToken.IsCancellationRequested)
    {
      try
      {
        // Add configuration monitoring to interrupt the poller delay time and start monitoring quicker.
        using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, _esetManagementAgentService.GetAgentChangedToken());

        var managementAgentInstalled = _esetManagementAgentService.DoesEraAgentSvcExist();
        var isRemoteAgentRunning = _esetManagementAgentService.IsEsetManagementAgentRunning();

        _logger.LogDebug("Checking if ESET Management Agent is running. Status: {running}", isRemoteAgentRunning);

        if (managementAgentInstalled)
        {
          await EraManagementAgentInstalled(isRemoteAgentRunning, stoppingToken);
        }
        else
        {
          await EraManagementAgentNotInstalled(stoppingToken);
        }

        await Task.Delay(delayTime, combinedCts.Token);
      }
      catch (TaskCanceledException) { }
      catch (Exception exc)
      {
        // The exception message is sent only if the status has changed since the last report.
        await PostRemoteAgentStatus(exc.Message, stoppingToken);

        _logger.LogError("Error occurred while monitoring ESET Management Agent service. Got exception: {error}", exc.Message);
        await Task.Delay(delayTime, stoppingToken);
      }
    }
  }

  public override Task StopAsync(CancellationToken cancellationToken)
  {
    return base.StopAsync(cancellationToken);
  }

  private async Task EraManagementAgentNotInstalled(CancellationToken stoppingToken)
  {
    _logger.LogDebug("Can not find ESET Management Service in the list of installed services on the computer.");
    _currentEraAgentStatus = EEraAgentSvcStatus.Error;

    var errorMessage = "Can not find EraAgentSvc service on the computer.";

    await PostRemoteAgentStatus(errorMessage, stoppingToken);
  }

  private async Task EraManagementAgentInstalled(bool isRemoteAgentRunning, CancellationToken stoppingToken)
  {
    string message = string.Empty;
    if (!isRemoteAgentRunning)
    {
      // A new stop is recorded only when not already in ServiceStopped or ServiceRestartFailed.
      // After a failed restart the timer is not reset, so a restart is tried on every check.
      // Trace: stop seen at 10:00, checks from 10:01 to 10:04 only log, and StartService runs at
      // 10:05.
      if (_currentEraAgentStatus != EEraAgentSvcStatus.ServiceStopped && _currentEraAgentStatus != EEraAgentSvcStatus.ServiceRestartFailed)
      {
        _logger.LogError("Service stopped. Current status: {status}. Last status reported: {lastStatus}", EEraAgentSvcStatus.ServiceStopped, _lastEraAgentStatusReported);

        _currentEraAgentStatus = EEraAgentSvcStatus.ServiceStopped;
        _eraReportedStoppedTime = DateTime.UtcNow;

        // Reports the stop straight away, with an empty message.
        await PostRemoteAgentStatus(message, stoppingToken);
      }

      if (DateTime.UtcNow >= _eraReportedStoppedTime.AddMinutes(5))
      {
        var serviceStarted = await _esetManagementAgentService.StartService(stoppingToken);

        _currentEraAgentStatus = serviceStarted ? EEraAgentSvcStatus.ServiceRestartSuccess : EEraAgentSvcStatus.ServiceRestartFailed;
      }
      else
      {
        var timeLeft = _eraReportedStoppedTime.AddMinutes(5) - DateTime.UtcNow;
        // Rounded up, so 3.2 minutes left is logged as 4.
        var minutesLeft = Math.Ceiling(timeLeft.TotalMinutes);
        _logger.LogInformation("Service restart is not attempted yet. Waiting for {minutesLeft} minutes before attempting to restart the service.", minutesLeft);
      }
    }
    else
    {
      _currentEraAgentStatus = EEraAgentSvcStatus.ServiceOk;
    }

    // After the post above this is a no-op, unless a restart attempt changed the status or the
    // earlier post failed.
    await PostRemoteAgentStatus(message, stoppingToken);
  }

  private async Task PostRemoteAgentStatus(string message, CancellationToken stoppingToken)
  {
    // Skipping unchanged status keeps a steady state from posting every minute.
    if (_currentEraAgentStatus == _lastEraAgentStatusReported)
    {
      _logger.LogDebug("ESET Management Agent status is the same as last reported. Status: {status}", _currentEraAgentStatus);
      return;
    }

    var eraAgentSvcStatus = new EraAgentStatusDto
    {
      EraAgentSvcStatus = _currentEraAgentStatus,
      ErrorMessage = message
    };

    // A new scope per post, because this singleton worker cannot hold the scoped HTTP client
    // service.
    using var scope = _serviceProvider.CreateScope();
    var apiService = scope.ServiceProvider.GetRequiredService<IEndpointHttpClientService>();

    var success = await apiService.PostEsetManagementStatus(eraAgentSvcStatus, stoppingToken);

    if (success)
    {
      _lastEraAgentStatusReported = eraAgentSvcStatus.EraAgentSvcStatus;
      _logger.LogInformation("Successfully reported ESET Management Agent status as: {status}", _currentEraAgentStatus);
    }
    else
    {
      _logger.LogError("Failed to report ESET Management Agent status as: {status}", _currentEraAgentStatus);
    }
  }
}
