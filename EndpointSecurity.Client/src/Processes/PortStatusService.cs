/*
 * Tests whether ports 2222 and 2223 on the LanvoTec server host are reachable, and whether an HTTP
 * request proxied through port 2223 succeeds. It sends the result to the server only when it
 * differs from the last saved result, and saves results to a JSON file beside the application.
 * Reporting and saving are separate calls, so comparisons are always made against whatever
 * SaveReportedPortStatus last wrote.
 */
using EndpointSecurity.Client.Interface;
using EndpointSecurity.Client.Model;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Services.NetworkTestService;

namespace EndpointSecurity.Client.Processes;

public class PortStatusService : IPortStatusService
{
    private readonly ILogger<PortStatusService> _logger;
    private readonly IEndpointHttpClientService _httpClient;
    private readonly INetworkTestService _networkTest;
    private readonly ILanvoTecClientService _dpClientService;

    /// <summary>
    /// One file in the application's base directory, shared by ReadPreviousPortStatus and
    /// SaveReportedPortStatus.
    /// </summary>
    private readonly string _fileName = Path.Join(AppDomain.CurrentDomain.BaseDirectory, "PreviousPortStatus.json");

    public PortStatusService(IEndpointHttpClientService httpClient, INetworkTestService networkTest, ILanvoTecClientService dpLinkService, ILogger<PortStatusService> logger)
    {
        _httpClient = httpClient;
        _networkTest = networkTest;
        _dpClientService = dpLinkService;
        _logger = logger;
    }

    /// <summary>
    /// Any failure is logged and yields an empty string, which CheckPortStatus treats as "no
    /// result".
    /// </summary>
    public async Task<string> GetHost()
    {
        try
        {
            var url = await _dpClientService.GetServerUrl("", false);
            return url.Host;
        }
        catch (Exception e)
        {
            _logger.LogWarning("Port status service: Exception occurred while getting host to test. Error: {error}", e.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns null for an empty or null host; otherwise it returns a new check result.
    /// </summary>
    public async Task<PortStatusDto?> CheckPortStatus(string host)
    {
        if (string.IsNullOrEmpty(host))
        {
            return null;
        }

        // The three checks run concurrently and are awaited together. The blocked flags are the
        // negation of reachability.
        Task<bool> check2222OpenTask = _networkTest.CanConnectToHost(host, 2222);
        Task<bool> check2223OpenTask = _networkTest.CanConnectToHost(host, 2223);
        Task<DotNext.Result<bool, System.Net.HttpStatusCode>> check2223HttpProxyOpenTask = _dpClientService.TestHttpProxyConnection(new Uri("http://www.eset.com"), new Uri("http://" + host + ":2223"));
        await Task.WhenAll(check2222OpenTask, check2223OpenTask, check2223HttpProxyOpenTask);

        // A successful proxy test is stored as 200 (OK). A failure keeps its own status code; for
        // example, a 407 from the proxy is reported as 407.
        var proxyTestStatus = check2223HttpProxyOpenTask.Result.IsSuccessful ? System.Net.HttpStatusCode.OK : check2223HttpProxyOpenTask.Result.Error;

        return new PortStatusDto(!check2222OpenTask.Result, !check2223OpenTask.Result, (int)proxyTestStatus);
    }

    /// <summary>
    /// A missing file gives null, and so does any read or parse error. A corrupt file therefore
    /// behaves like having no previous status, which makes the next report count as a change.
    /// </summary>
    public async Task<PreviousPortStatus?> ReadPreviousPortStatus()
    {
        if (!File.Exists(_fileName))
        {
            _logger.LogInformation("No previous saved port status");
            return null;
        }

        try
        {
            _logger.LogInformation("Reading previous saved port status");
            await using FileStream openFileStream = File.OpenRead(_fileName);
            var status = await JsonSerializer.DeserializeAsync<PreviousPortStatus>(openFileStream);
            return status;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null previous status counts as a change, so the first report is always sent. Otherwise the
    /// status is posted only if one of its three values differs from the saved one.
    /// </summary>
    public async Task<bool> ReportPortStatus(PortStatusDto portStatus, PreviousPortStatus previous, CancellationToken cancellationToken = default)
    {
        if (portStatus == null)
        {
            _logger.LogInformation("Port status is null, not sent to server.");
            return false;
        }

        if (!PortStatusChanged(portStatus, previous))
        {
            _logger.LogInformation("Current port status has already been reported, not sending to server.");
            return false;
        }
        
        _logger.LogInformation("Sending port status {{Blocked2222: {b2222}, Blocked2223: {b2223}, HttpStatus2223: {h2223}}}", portStatus.Blocked2222, portStatus.Blocked2223, portStatus.HttpProxyStatus2223);
        var result = await _httpClient.PostClientPortStatus(portStatus, cancellationToken);
        
        return result;
    }

    /// <summary>
    /// Overwrites the file with the given status, stamped with the current UTC time.
    /// </summary>
    public async Task<bool> SaveReportedPortStatus(PortStatusDto portStatus)
    {
        if (portStatus == null)
        {
            _logger.LogInformation("No port status to write to disk.");
            return false;
        }

        PreviousPortStatus previous = new(portStatus);

        await using(FileStream SaveFileStream = File.Create(_fileName))
        {
            await JsonSerializer.SerializeAsync(SaveFileStream, previous);
        }

        _logger.LogInformation("Saved updated port status to disk.");

        return true;
    }

    /// <summary>
    /// LastUpdated is ignored, so only the three check values decide whether the status changed.
    /// </summary>
    private bool PortStatusChanged(PortStatusDto current, PreviousPortStatus? previous)
    {
        if (previous == null)
        {
            return true;
        }
        return current.Blocked2222 != previous.Blocked2222 || current.Blocked2223 != previous.Blocked2223 || current.HttpProxyStatus2223 != previous.HttpProxyStatus2223;
    }
}
