/*
 * Collects per-hostname traffic counters in memory and, every fifteen minutes, serializes them
 * with a timestamp, saves them to Metadata.json and posts them through the
 * "LinkTransferClientMetadata" HTTP client. Callers feed counters through RegisterTraffic while
 * ExecuteAsync reads and clears the same shared dictionary. The counters are cleared when the UTC
 * day changes, so each report covers a single day. The saved file lets a restart on the same day
 * of the year resume the counts. Sending waits until the configuration has an Id and an
 * installation Id is available, either set with RegisterId or fetched from ILanvoTecClientService.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Services.DigitalPlaformClient;
using Fetch.Client.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Fetch;

public class MetadataReporter : BackgroundService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ConfigurationContext _configurationService;
    private readonly ILogger<MetadataReporter> _logger;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Keyed by hostname. The constructor may swap in the dictionary loaded from Metadata.json, so
    /// every later read and Clear works on that instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceTraffic> _traffic;
    /// <summary>
    /// Guid.Empty means nothing has been registered, and GetInstallationId then asks the platform
    /// client instead.
    /// </summary>
    private Guid _installationId = Guid.Empty;
    private TimeSpan _waitTimespan = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Day of year the current counters belong to, compared against the loop's current UTC day to
    /// decide when to clear them.
    /// </summary>
    private int _lastActiveDay;

    public MetadataReporter(
        IHttpClientFactory httpClientFactory,
        ConfigurationContext configurationService,
        ILogger<MetadataReporter> logger,
        IConfiguration configuration,
        IServiceProvider serviceProvider)
    {
        _httpClientFactory = httpClientFactory;
        _configurationService = configurationService;
        _logger = logger;
        _traffic = new ConcurrentDictionary<string, DeviceTraffic>();

        if (File.Exists("Metadata.json"))
        {
            try
            {
                var json = File.ReadAllText("Metadata.json");
                var metadata = JsonSerializer.Deserialize<SendFormat>(json);
                // Only the day of year is compared, so a file from another day is ignored and
                // counting starts empty. Any read or parse error is logged and also leaves the
                // dictionary empty.
                if (metadata.Timestamp.DayOfYear == DateTime.UtcNow.DayOfYear)
                {
                    _traffic = metadata.DeviceTraffic;
                }
            }
            catch (Exception e)
            {
                _logger.LogError("failed to load Metadata.json. Error: {errormessage}", e.Message);
            }
        }

        _lastActiveDay = DateTime.UtcNow.DayOfYear;
        _serviceProvider = serviceProvider;
    }

    public void RegisterId(Guid installationId)
    {
        _installationId = installationId;
    }

    /// <summary>
    /// Creates the entry on the first sight of a hostname, with eight severity slots. Severity
    /// indexes those arrays directly, so a value outside 0–7 throws IndexOutOfRangeException. Size
    /// always adds to LogSize but adds to LogSizeSent only when success is true, and the IP is
    /// overwritten by the latest address.
    /// </summary>
    public void RegisterTraffic(IPAddress address, string hostname, int severity, int size, bool success)
    {
        var foundValue = _traffic.TryGetValue(hostname, out var deviceTraffic);
        if (!foundValue)
        {
            deviceTraffic = new DeviceTraffic();
            _traffic[hostname] = deviceTraffic;
            deviceTraffic.LinesBySeverity = new int[8];
            deviceTraffic.LinesSentBySeverity = new int[8];
        }

        deviceTraffic.Ip = address.ToString();
        deviceTraffic.LogSize += size;
        deviceTraffic.LinesBySeverity[severity]++;

        if (success)
        {
            deviceTraffic.LinesSentBySeverity[severity]++;
            deviceTraffic.LogSizeSent += size;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // startup delay
        await Task.Delay(15_000);
        _logger.LogInformation("Starting reporting service");

        while (!stoppingToken.IsCancellationRequested)
        {
            // Until the configuration supplies an Id, the loop checks again each minute without
            // reporting.
            if (_configurationService.FetchConfiguration.Id == Guid.Empty)
            {
                // Not ready yet
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                continue;
            }
            try
            {
                var now = DateTime.UtcNow;
                // Clears counts gathered on an earlier day, for example after a restart that
                // skipped the end-of-pass midnight check below.
                if (now.DayOfYear != _lastActiveDay)
                {
                    _traffic.Clear();
                }

                var client = await GetInstallationId(stoppingToken);
                if (client != Guid.Empty)
                {
                    var sendFormat = new SendFormat { DeviceTraffic = _traffic, Timestamp = now };
                    var message = JsonSerializer.Serialize(sendFormat);
                    _logger.LogDebug("Sending metadata: " + message);
                    // Written before the post, so the snapshot survives a restart even if sending
                    // fails. A failed post is only logged at debug level.
                    await File.WriteAllTextAsync("Metadata.json", message);

                    try
                    {
                        var contentPost =
                            new StringContent(message, Encoding.UTF8);
                        var linkTransferClient = _httpClientFactory.CreateClient("LinkTransferClientMetadata");
                        var response = await linkTransferClient.PostAsync($"/api/transfertask", contentPost, stoppingToken);
                    }
                    catch (Exception e)
                    {
                        _logger.LogDebug("Unable to send metadata to LinkTransfer: " + e.ToString());
                    }
                }

                _logger.LogInformation($"Metadata sent, waiting {_waitTimespan.TotalMinutes} minutes before next metadata delivery");
                // Example: at 23:50 on day 100 the next run falls at 00:05 on day 101, so the
                // counts are cleared now and _lastActiveDay becomes 101. The check at the top of
                // the next pass then sees no change.
                var nextReady = now.Add(_waitTimespan);
                _lastActiveDay = nextReady.DayOfYear;
                if (nextReady.DayOfYear != now.DayOfYear)
                {
                    _logger.LogDebug("Next delivery is tomorrow, resetting collected data");
                    _traffic.Clear();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled exception in metadata reporter. Error: {errormessage}", ex.Message);
            }
            finally
            {
                // Runs after both success and failure, so passes stay spaced by _waitTimespan.
                // Cancellation makes this delay throw, which ends the method.
                await Task.Delay(_waitTimespan, stoppingToken);
            }
        }
    }

    /// <summary>
    /// Returns the registered Id when one is set. Otherwise it resolves ILanvoTecClientService in a
    /// fresh scope and asks it, returning Guid.Empty on failure. The fetched value is not stored,
    /// so the lookup repeats each pass until RegisterId is called.
    /// </summary>
    private async ValueTask<Guid> GetInstallationId(CancellationToken stoppingToken)
    {
        if (_installationId == Guid.Empty)
        {
            using var scope = _serviceProvider.CreateScope();
            var lanvoTecClientService = scope.ServiceProvider.GetRequiredService<ILanvoTecClientService>();
            try
            {
                var installationId = await lanvoTecClientService.GetInstallationId(stoppingToken);
                return installationId;
            }
            catch (Exception e)
            {
                _logger.LogWarning("Failed to get client installation Id. Error: {error}", e.Message);
            }

            return Guid.Empty;
        }

        return _installationId;
    }
}

/// <summary>
/// Serialized shape of each report and of the Metadata.json snapshot.
/// </summary>
public class SendFormat
{
    public DateTime Timestamp { get; set; }
    public ConcurrentDictionary<string, DeviceTraffic> DeviceTraffic { get; set; }
}

/// <summary>
/// Per-hostname counters. Both arrays are indexed by severity, and the sent counts include only
/// successful lines.
/// </summary>
public class DeviceTraffic
{
    public string Ip { get; set; }
    public long LogSize { get; set; }
    public long LogSizeSent { get; set; }
    public int[] LinesBySeverity { get; set; }
    public int[] LinesSentBySeverity { get; set; }
}
