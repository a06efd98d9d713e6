/*
 * Runs a pool of workers that take filtered messages from the sender channel, serialize them back
 * to syslog text, and POST each one with fixed and per-message transfer headers to
 * /api/transfertask through a named HTTP client. Sent lines and traffic are recorded for status
 * reporting. A supervisor loop restarts the whole pool when the 60-second health check finds a
 * stopped worker, and stops the pool on host shutdown.
 */
using System.Net.Http;
using System.Threading.Channels;
using Serilog.Context;
using Fetch.Client.Configuration;
using Fetch.Client.Model;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Fetch.Client.ServiceStatusReporting;
using SyslogDecode.Model;

namespace Fetch.Client.Service;
public class SenderService(
    ILogger<SenderService> logger,
    ConfigurationContext configurationService,
    IConfiguration configuration,
    ChannelReader<SenderMessage> senderReader,
    IHttpClientFactory httpClientFactory,
    ServiceStatus serviceStatus,
    MetadataReporter reporter
) : BackgroundService
{
    private readonly ILogger<SenderService> _logger = logger;

    private readonly ConfigurationContext _configurationService = configurationService;

    private readonly IConfiguration _configuration = configuration;

    private readonly ChannelReader<SenderMessage> _senderReader = senderReader;

    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
    private readonly ServiceStatus _serviceStatus = serviceStatus;
    private readonly MetadataReporter _reporter = reporter;

    private List<Task> _workers = new List<Task>();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Starting Sender Service");
        // SenderWorkers defaults to 4, is clamped to 1..16 and is read once at startup.
        var noWorkers = Math.Clamp(_configuration.GetValue<int>("SenderWorkers", 4), 1, 16);
        while (!stoppingToken.IsCancellationRequested)
        {
            _workers = new List<Task>();
            // The source is linked only to shutdown, so configuration changes do not restart the
            // senders; having its own source lets the health check cancel just this pool.
            using var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            for (var n = 0; n < noWorkers; n++)
            {
                _workers.Add(SenderWorker(n, linkedToken.Token));
            }

            while (true)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(60), linkedToken.Token);
                    // Any worker in a terminal state (e.g. 3 running of 4) cancels and restarts
                    // all workers.
                    var runningWorkers = _workers.Where(w => w.Status is not TaskStatus.Faulted and not TaskStatus.Canceled and not TaskStatus.RanToCompletion)
                        .Count();
                    if (runningWorkers < noWorkers)
                    {
                        _logger.LogWarning("Only {RunningWorkers} of {TotalWorkers} workers are running. Restarting all workers", runningWorkers, noWorkers);
                        linkedToken.Cancel();
                        break;
                    }
                }
                catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in sender service: ");
                    // Cancelling makes the next Delay throw, which ends the loop through the
                    // cancellation branch.
                    linkedToken.Cancel();
                }
            }

            try
            {
                await Task.WhenAll(_workers);
            }
            catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception in sender worker: ");
            }
            // Pauses briefly before building the next pool; on shutdown the delay throws and ends
            // the method.
            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
        }
    }

    /// <summary>
    /// Each channel item goes to only one worker, and errors for a message are logged before the
    /// worker moves on to the next.
    /// </summary>
    private async Task SenderWorker(int n, CancellationToken stoppingToken)
    {
        using var _ = LogContext.PushProperty("SenderWroker", n);
        _logger.LogInformation("Starting sender worker");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var senderData = await _senderReader.ReadAsync(stoppingToken);

                var syslogMessage = SyslogDecode.Model.SyslogSerializer.Serialize(senderData.Message);

                _logger.LogDebug("[{MessageNumber}] Prepare to send message: {SyslogMessage}", senderData.MessageNumber, syslogMessage);

                var content = new StringContent(syslogMessage);
                // Fixed transfer headers come first, followed by any carrier headers the filter
                // set for this message.
                content.Headers.Add("Garrato-Transfer-Version", "1");
                content.Headers.Add("Garrato-Transfer-Topic", "syslog");
                content.Headers.Add("Garrato-Transfer-MIME", "text/log");

                foreach (var header in senderData.Headers)
                {
                    content.Headers.Add(header.Key, header.Value);
                }

                try
                {
                    // The relative path is resolved against the BaseAddress of the named client.
                    var httpClient = _httpClientFactory.CreateClient("LinkTransferClientTopic");
                    var response = await httpClient.PostAsync("/api/transfertask", content, stoppingToken);
                    // A non-success status is only logged: the line is still added to the sent
                    // status and reported as successful traffic, because only a thrown exception
                    // counts as a failure.
                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.LogError("[{MessageNumber}] Message rejected by LinkTransfer: {Reason}", senderData.MessageNumber, response.ReasonPhrase);
                    }
                    else
                    {
                        _logger.LogDebug("[{MessageNumber}] Sent: {SyslogMessage}"
                            , senderData.MessageNumber
                            , syslogMessage);
                    }
                    _serviceStatus.AddSentLogLine(syslogMessage);
                    _reporter.RegisterTraffic(
                        senderData.Message.Source.SourceIpAddress,
                        senderData.Message.Header.HostName,
                        (int)senderData.Message.Severity,
                        syslogMessage.Length,
                        success: true);
                }
                catch (Exception ex)
                {
                    // Also catches cancellation during shutdown, which is reported as failed
                    // traffic before the loop sees the cancelled token and exits.
                    _logger.LogError("[{MessageNumber}] Got error while sending to LinkTransfer: {Reason}", senderData.MessageNumber, ex.Message);
                    _reporter.RegisterTraffic(
                        senderData.Message.Source.SourceIpAddress,
                        senderData.Message.Header.HostName,
                        (int)senderData.Message.Severity,
                        syslogMessage.Length,
                        success: false);
                }
            }
            catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Reached for failures before the POST, such as serialization; that message is
                // lost, and the worker continues.
                _logger.LogError("Sender Error: {errormessage}", ex.Message);
            }
        }
    }
}
