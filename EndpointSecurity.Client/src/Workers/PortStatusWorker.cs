/*
 * Repeatedly checks port status for a host supplied by IPortStatusService and reports it to the
 * server together with the previously saved status. The status is saved only when reporting
 * returns true. The new check and the read of the saved status run concurrently and are awaited
 * together. The interval between checks is either 24 hours or 15 minutes, depending on the last
 * accepted report.
 */
using EndpointSecurity.Client.Interface;

namespace EndpointSecurity.Client.Workers
{
    public class PortStatusWorker(ILogger<PortStatusWorker> logger, IServiceProvider serviceProvider) : BackgroundService
    {
        private readonly ILogger<PortStatusWorker> _logger = logger;
        private readonly IServiceProvider _serviceProvider = serviceProvider;
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Starting Port Status worker");
            TimeSpan allOpenDelay = TimeSpan.FromHours(24);
            TimeSpan blockedDelay = TimeSpan.FromMinutes(15);
            // Starts at the short interval, so checks repeat every 15 minutes until a report leads
            // to the 24-hour branch.
            TimeSpan delayTime = blockedDelay;
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    using var scope = _serviceProvider.CreateScope();
                    var portStatusService = scope.ServiceProvider.GetRequiredService<IPortStatusService>();
                    string host = await portStatusService.GetHost();
                    var portStatus = portStatusService.CheckPortStatus(host);
                    var previous = portStatusService.ReadPreviousPortStatus();
                    await Task.WhenAll(portStatus, previous);
                    // When reporting returns false, delayTime keeps its value from the previous
                    // cycle.
                    if (await portStatusService.ReportPortStatus(portStatus.Result, previous.Result, stoppingToken))
                    {
                        bool saved = await portStatusService.SaveReportedPortStatus(portStatus.Result);
                        if (saved == false)
                        {
                            _logger.LogWarning("Failed to save new port status");
                        }
                        // With the null-conditional operator, a null status makes every comparison
                        // false, which selects 15 minutes. Example: both Blocked values false but
                        // HttpProxyStatus2223 equal to 403 also gives 15 minutes.
                        if (saved &&
                            portStatus.Result?.Blocked2222 == false &&
                            portStatus.Result?.Blocked2223 == false &&
                            portStatus.Result?.HttpProxyStatus2223 == 200)
                        {
                            delayTime = allOpenDelay;
                        }
                        else
                        {
                            delayTime = blockedDelay;
                        }
                    }
                    await Task.Delay(delayTime, stoppingToken);

                }
                catch (TaskCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError("Exception in Port Status Worker. Error: {error}", ex.Message);
                    // After an error, the loop waits whatever interval the most recent accepted
                    // report set.
                    await Task.Delay(delayTime, stoppingToken);
                }
            }
        }
    }

}
