/*
 * Runs a pool of workers that take raw syslog datagrams from the filter channel, parse them, fill
 * in missing fields, and decide for each message whether to forward it to the sender channel or
 * drop it. The decision starts from the configuration's default rule and is flipped by the first
 * transfer exception whose host regex, message regex, severity bound and facility list all match.
 * The supervisor loop waits until a configuration with a non-empty Id exists. It then runs workers
 * bound to that configuration and to a token that fires on shutdown or on a new configuration, and
 * rebuilds the pool when that token fires or when a worker has stopped.
 */
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Fetch.Client.Configuration;
using Fetch.Client.Model;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog.Context;
using SyslogDecode.Parsing;
using Fetch.Client.ServiceStatusReporting;
using SyslogDecode.Model;

namespace Fetch.Client.Service;

public class FilterService(
    ILogger<FilterService> logger,
    ConfigurationContext configurationService,
    IConfiguration configuration,
    ChannelReader<FilterMessage> filterReader,
    ChannelWriter<SenderMessage> senderWriter,
    ServiceStatus serviceStatus,
    MetadataReporter reporter
    ) : BackgroundService
{
    private readonly ILogger<FilterService> _logger = logger;

    private readonly ConfigurationContext _configurationService = configurationService;

    private readonly IConfiguration _configuration = configuration;

    private readonly ChannelReader<FilterMessage> _filterReader = filterReader;

    private readonly ChannelWriter<SenderMessage> _senderWriter = senderWriter;
    private readonly ServiceStatus _serviceStatus = serviceStatus;
    private readonly MetadataReporter _reporter = reporter;

    private List<Task> _workers = new List<Task>();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Starting Filter Service");
        // Worker count comes from FilterWorkers, defaults to 4 and is clamped to 1..16, so 0
        // becomes 1 and 32 becomes 16; it is read once, so a change applies only after the service
        // restarts.
        var noWorkers = Math.Clamp(_configuration.GetValue<int>("FilterWorkers", 4), 1, 16);

        while (!stoppingToken.IsCancellationRequested)
        {
            // An empty Id means no configuration is loaded yet, and the else branch polls once a
            // second until one arrives.
            if (_configurationService.FetchConfiguration.Id != Guid.Empty)
            {
                _workers = new List<Task>();
                // The token and configuration are captured together, so the workers run against
                // this snapshot; when a new configuration fires this token, the pool is torn down
                // and the next outer iteration picks up the new configuration.
                var newConfigurationToken = _configurationService.NewConfigurationToken;
                var fetchConfiguration = _configurationService.FetchConfiguration;

                using var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, newConfigurationToken);
                for (var i = 0; i < noWorkers; i++)
                {
                    _workers.Add(ReaderWorker(i, fetchConfiguration, linkedToken.Token));
                }

                // Health check every 60 seconds: a worker in Faulted, Canceled or RanToCompletion
                // state counts as stopped, and one stopped worker (e.g. 3 running of 4) cancels
                // and restarts the whole pool.
                while (true)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(60), linkedToken.Token);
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
                        // Reached when the delay is cancelled by shutdown, by a configuration
                        // change, or by the Cancel call in the general catch below.
                        _logger.LogInformation("Cancelling filter workers due to configuration change");
                        break;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception in filter service: ");
                        // There is no break here, because the next Delay then throws and leaves
                        // the loop through the cancellation branch.
                        linkedToken.Cancel();
                    }
                }

                try
                {
                    // Waits for every worker to see the cancellation before a new pool is built,
                    // so old and new workers do not read the channel together.
                    await Task.WhenAll(_workers);
                }
                catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in filter worker: ");
                }
            }
            else
            {
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
            }
        }
    }

    /// <summary>
    /// Competing workers share one channel, and each item is read by only one of them. A pattern
    /// the Regex constructor rejects throws before the loop and ends the task as Faulted, which the
    /// health check counts as stopped.
    /// </summary>
    private async Task ReaderWorker(int n, FetchConfig Configuration, CancellationToken stoppingToken)
    {
        using var _ = LogContext.PushProperty("FilterWroker", n);
        _logger.LogInformation("Starting filter worker");

        // Pre-create syslog parser and compile transfer exceptions ONCE per worker (not per message)
        var parser = SyslogMessageParser.CreateDefault();
        // Patterns are case-insensitive and have a 5-second match timeout; a timeout throws inside
        // the loop, and that message is neither forwarded nor reported.
        var transferExceptionsCompiled = new List<TransferExceptionRegex>();
        foreach (var exception in Configuration.Data.Exceptions)
        {
            transferExceptionsCompiled.Add(new TransferExceptionRegex()
            {
                Hostname = new Regex(exception.Hostname, RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(5)),
                Message = new Regex(exception.Message, RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(5)),
                Exception = exception,
            });
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var data = await _filterReader.ReadAsync(stoppingToken);

                var parsedMessage = parser.Parse(new RawSyslogMessage()
                {
                    Message = data.Message,
                    SourceIpAddress = data.RemoteIP
                });


                // Unknown payloads get Notice and UserLevel so the exception checks compare
                // defined values; for Unknown and CEF payloads, the raw text becomes the message
                // when the parser left it null.
                switch (parsedMessage.PayloadType)
                {
                    case PayloadType.Unknown:
                        parsedMessage.Severity = Severity.Notice;
                        parsedMessage.Facility = Facility.UserLevel;
                        parsedMessage.Message ??= data.Message;
                        break;
                    case PayloadType.CEF:
                        parsedMessage.Message ??= data.Message;
                        break;
                }

                // Falls back to the sender IP text so the hostname regex below always gets a
                // non-null input.
                parsedMessage.Header.HostName ??= data.RemoteIP.ToString();

                // A missing timestamp becomes the processing time in UTC, so the forwarded message
                // always carries one.
                var timestamp = parsedMessage.Header.Timestamp ?? DateTime.UtcNow;
                parsedMessage.Header.Timestamp = timestamp;
                _logger.LogDebug("[{MessageNumber}] Parsed message as type {Type} from {Host}"
                    , data.MessageNumber
                    , parsedMessage.PayloadType
                    , parsedMessage.Header.HostName);

                _serviceStatus.AddReceivedLogLine(data.Message, parsedMessage.Header.HostName);

                // pass starts from the default rule: under AllowAll everything is forwarded,
                // otherwise a message is dropped unless an exception matches.
                var pass = Configuration.Data.DefaultRuleSetting == DefaultRuleSetting.AllowAll;

                TransferExceptionRegex? exception = null;
                foreach (var transferException in transferExceptionsCompiled)
                {
                    var hostMatch = transferException.Hostname.Match(parsedMessage.Header.HostName!);
                    // Structured data and message are joined by a space, so null structured data
                    // leaves the input starting with a space.
                    var fullSyslogMessage = parsedMessage.RawStructuredData5424 + " " + parsedMessage.Message;
                    var messageMatch = transferException.Message.Match(fullSyslogMessage);

                    if (hostMatch.Success && messageMatch.Success)
                    {
                        // Severities are compared as enum values: under AllowAll an exception
                        // covers values at or above its own, otherwise at or below; with exception
                        // Severity 4 under AllowAll, 5 matches and 3 does not.
                        bool isSeverityMatched = (pass && parsedMessage.Severity >= transferException.Exception.Severity) ||
                            (!pass && parsedMessage.Severity <= transferException.Exception.Severity);

                        if (isSeverityMatched && transferException.Exception.Facilities.Contains(parsedMessage.Facility))
                        {
                            exception = transferException;

                            // Under AllowAll a match drops the message unless the rule enables
                            // providers, in which case it still passes with provider headers;
                            // under the other default a match always passes. In every case the
                            // first matching exception decides.
                            if ((pass && !transferException.Exception.TransferRule.EnableProviders) || !pass)
                                pass = !pass;

                            if (pass)
                                break;

                            _logger.LogTrace("[{MessageNumber}] Dropped message \"{message}\" due to exception: " +
                                "Host=\"{HostRegex}\", Message=\"{MessageRegex}\", Severity={Severity}",
                                data.MessageNumber,
                                data.Message,
                                transferException.Exception.Hostname,
                                transferException.Exception.Message,
                                transferException.Exception.Severity);
                            break;
                        }
                    }
                }


                // Provider headers are added only when a matching exception enables providers: the
                // comma-joined list becomes a blacklist under AllowAll and a whitelist otherwise,
                // and the two block flags are sent as True or False.
                if (pass)
                {
                    var headers = new Dictionary<string, string>();
                    if (exception is not null && exception.Exception.TransferRule.EnableProviders)
                    {
                        
                        if (Configuration.Data.DefaultRuleSetting == DefaultRuleSetting.AllowAll)
                        {
                            headers
                                .Add(
                                    "Garrato-Transfer-Carrier-Blacklist",
                                    string.Join(",", exception.Exception.TransferRule.Providers));
                        }
                        else
                        {
                            headers
                                .Add(
                                    "Garrato-Transfer-Carrier-Whitelist",
                                    string.Join(",", exception.Exception.TransferRule.Providers));
                        }

                        headers
                            .Add(
                                "Garrato-Transfer-Carrier-BlockNoProviders",
                                exception.Exception.TransferRule.BlockOnNoProviders.ToString());
                        headers
                            .Add(
                                "Garrato-Transfer-Carrier-BlockUnknown",
                                exception.Exception.TransferRule.BlockOnUnknownProvider.ToString());

                    }

                    await _senderWriter.WriteAsync(new SenderMessage()
                    {
                        MessageNumber = data.MessageNumber,
                        Message = parsedMessage,
                        Headers = headers
                    }, stoppingToken);
                }
                else
                {
                    // Dropped messages are reported as failed traffic with the raw message length.
                    _reporter.RegisterTraffic(
                        parsedMessage.Source.SourceIpAddress,
                        parsedMessage.Header.HostName,
                        (int)parsedMessage.Severity,
                        data.Message.Length,
                        success: false);
                }
            }
            catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
            {
                _logger.LogInformation("Stopping filter worker");
                break;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a regex timeout, loses only the current message, and
                // the worker goes on to read the next one.
                _logger.LogError("Filter fail. Error: {errormessage}, retrying", ex.Message);
            }
        }
    }
}
