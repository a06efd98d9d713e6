/*
 * Controls the Windows service that runs a local HTTP proxy, and regenerates the small include
 * file of defines that the proxy reads. HandleConfiguration stores new port and routing settings,
 * marks them pending and cancels the token handed out by GetConfigChangedToken, so a caller
 * waiting on that token wakes up. SetProxyConfiguration acts only when a change is pending: it
 * stops the service and rewrites the file, and it marks the change pending again if either step
 * throws. StartService and StopService poll the service controller until the wanted status is
 * reached or 60 seconds pass. The retry and fallback factories let callers wrap restarts, so that
 * a final failure is posted to the server and recorded in ReportedApacheError.
 */
using EndpointSecurity.Client.Config;
using EndpointSecurity.Client.Interface;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Retry;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace EndpointSecurity.Client.Processes;

[SupportedOSPlatform("windows")]
public class ApacheService : IApacheService
{
    private readonly ILogger<ApacheService> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILanvoTecClientService _lanvoTecClientService;
    /// <summary>
    /// The token of this source is handed out by GetConfigChangedToken. HandleConfiguration
    /// replaces and cancels the source each time, so every token fires at most once and callers
    /// must fetch a fresh one after it fires.
    /// </summary>
    private CancellationTokenSource _configChangedCts;
    /// <summary>
    /// HandleConfiguration sets this flag. SetProxyConfiguration clears it before doing any work
    /// and sets it back on failure, so the next call tries again.
    /// </summary>
    private bool _configChanged;
    /// <summary>
    /// One controller is shared by every method. Its cached Status is current only after Refresh,
    /// which each status read here performs first.
    /// </summary>
    public ServiceController apacheHttpProxyService = new ServiceController("GarratoEndpointSecurityProxy");
    public bool IsProxyEnabled { get; set; }
    /// <summary>
    /// SetProxyConfiguration writes this value and RouteThroughGarratoProxy into the config file.
    /// </summary>
    public int ProxyPort { get; set; }
    public bool RouteThroughGarratoProxy { get; set; }
    /// <summary>
    /// Holds the result of the latest successful IsApacheRunning check and starts as false. It is
    /// left unchanged when the check throws.
    /// </summary>
    public bool lastServiceStatus;
    /// <summary>
    /// The fallback from CreateApacheProblemFallback sets this once a failure is reported; nothing
    /// in this class resets it.
    /// </summary>
    public bool ReportedApacheError { get; set; }
    public ApacheService(
        ILogger<ApacheService> logger,
        IServiceProvider serviceProvider,
        ILanvoTecClientService lanvoTecClientService
        )
    {
        _logger = logger;
        _configChangedCts = new();
        _configChanged = false;
        _serviceProvider = serviceProvider;
        _lanvoTecClientService = lanvoTecClientService;
    }

    public async Task StartService(CancellationToken cancellationToken)
    {
        // A status check that throws also returns false, so Start is still attempted in that case.
        if (IsApacheRunning())
        {
            return;
        }
        
        _logger.LogInformation($"Starting {apacheHttpProxyService.ServiceName} service...");
        try
        {
            apacheHttpProxyService.Start();
            // Start only requests the change. The wait polls every 250 ms and throws after 60 s,
            // or on cancellation; both cases reach the catch below and are rethrown.
            await WaitForStatusAsync(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60), cancellationToken);
            _logger.LogInformation($"{apacheHttpProxyService.ServiceName} service status: {apacheHttpProxyService.Status}");
        }
        catch (Exception e)
        {
            _logger.LogError("An error occurred while starting {serviceName} service. Error: {error}", apacheHttpProxyService.ServiceName, e.Message);
            throw;
        }
    }

    public async Task StopService(CancellationToken cancellationToken)
    {
        try
        {
            // A status read that fails counts as stopped, so no Stop is issued in that case.
            if (IsApacheRunning())
            {
                apacheHttpProxyService.Stop();
                await WaitForStatusAsync(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60), cancellationToken);
                _logger.LogInformation($"{apacheHttpProxyService.ServiceName} service stopped.");
            }
            else
            {
                _logger.LogDebug($"{apacheHttpProxyService.ServiceName} already stopped.");
            }
        }
        catch (Exception e)
        {
            _logger.LogError("An error occurred while stopping {serviceName} service. Error: {error}", apacheHttpProxyService.ServiceName, e.Message);
            throw;
        }
    }

    public bool IsApacheRunning()
    {
        try
        {
            // Without Refresh, the controller would report the status cached from an earlier read.
            apacheHttpProxyService.Refresh();
            var status = apacheHttpProxyService.Status;

            var serviceStatus = status == ServiceControllerStatus.Running;
            lastServiceStatus = serviceStatus;
            return serviceStatus;
        }
        catch (Exception e)
        {
            _logger.LogError("An error occurred while checking {serviceName} service status. Error: {error}", apacheHttpProxyService.ServiceName, e.Message);
            // Any failure to read the status, such as a service that is not installed, is reported
            // as not running instead of being thrown.
            return false;
        }
    }

    public async Task WriteApacheConfigurationAsync(int port, bool routeThroughGarratoProxy)
    {
        _logger.LogInformation("Changing {serviceName} config", apacheHttpProxyService.ServiceName);
        // Backslashes are swapped for forward slashes before the paths are written into the
        // defines, so a root of X\Apache is written as X/Apache.
        var rootDir = Path.Join(GetContentRoot(), "Apache").Replace('\\', '/');
        var proxy_doc = Path.Join(rootDir, "htdocs").Replace('\\', '/');
        var proxy_cache = Path.Join(rootDir, "cache").Replace('\\', '/');
        // The server host is fetched outside the try, so a failure here propagates without the
        // file-error log and leaves the existing file in place.
        var serverHost = (await _lanvoTecClientService.GetServerUrl("es-client-public-api", false)).Host;

        try
        {
            var outputFile = Path.Join(GetContentRoot(), "Apache", "conf", "extra", "garrato-config.conf");
            // The old file is removed before the new one is written, so a failed write leaves the
            // proxy with no file at this path.
            if (File.Exists(outputFile))
            {
                File.Delete(outputFile);
            }
            using(TextWriter tw = new StreamWriter(File.Open(outputFile, FileMode.Create)))
            {
                tw.WriteLine($"Define PROXY_PORT {port}");
                tw.WriteLine("Define PROXY_ROOT \"" + rootDir + "\"");
                tw.WriteLine("Define PROXY_DOCUMENT \"" + proxy_doc + "\"");
                tw.WriteLine("Define PROXY_CACHE \"" + proxy_cache + "\"");
                tw.WriteLine("Define REMOTE_PROXY_HOSTNAME \"" + serverHost + "\"");
                // When routing is off, this define is left out entirely rather than written as 0.
                if (routeThroughGarratoProxy)
                {
                    tw.WriteLine("Define REMOTE_PROXY_ON 1");
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Failed to create proxy configuration file. Error: {error}", e.Message);
            throw;
        }
    }
    /// <summary>
    /// A missing file only logs a warning. Delete failures are logged and swallowed, whereas
    /// WriteApacheConfigurationAsync rethrows them.
    /// </summary>
    public void DeleteGarratoApacheConfig()
    {
        _logger.LogInformation("Delete {serviceName} config", apacheHttpProxyService.ServiceName);
        try
        {
            var outputFile = Path.Join(GetContentRoot(), "Apache", "conf", "extra", "garrato-config.conf");
            if (File.Exists(outputFile))
            {
                File.Delete(outputFile);
            }
            else
            {
                _logger.LogWarning("{serviceName} config file not found", apacheHttpProxyService.ServiceName);
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Deleting {serviceName} config file failed. Error: {error}", apacheHttpProxyService.ServiceName, e.Message);
        }
    }
    /// <summary>
    /// The token returned here is already cancelled once HandleConfiguration has run again, so a
    /// waiting caller should request a new token after each wake-up.
    /// </summary>
    public CancellationToken GetConfigChangedToken()
    {
        return _configChangedCts.Token;
    }

    public async Task SetProxyConfiguration(CancellationToken cancellationToken)
    {
        // With no pending change, the running service is left alone.
        if (!_configChanged)
        {
            return;
        }
        _configChanged = false;
        try
        {
            // The service is stopped before its file is rewritten and is not started again here; a
            // later StartService call is needed to bring it back.
            await StopService(cancellationToken);
            await WriteApacheConfigurationAsync(ProxyPort, RouteThroughGarratoProxy);
        }
        catch (Exception e)
        {
            _logger.LogError("Failed to set proxy configuration. Error: {error}", e.Message);
            // Restoring the flag makes the next call retry both the stop and the write.
            _configChanged = true;
        }
    }

    public void HandleConfiguration(ProxyConfiguration config, CancellationToken cancellationToken)
    {
        IsProxyEnabled = config.ProxyEnabled;
        ProxyPort = config.ProxyPort;
        RouteThroughGarratoProxy = config.RouteThroughGarratoProxy;
        _configChanged = true;

        // The old source is swapped out before it is cancelled. Any continuation that runs during
        // Cancel and calls GetConfigChangedToken therefore already gets the new, uncancelled
        // token.
        var cts = _configChangedCts;
        _configChangedCts = new CancellationTokenSource();
        cts.Cancel();
    }
    
    public AsyncRetryPolicy CreateRetryPolicy(TimeSpan timeSpan)
    {
        // Two retries after the first try allow at most three attempts, with the same wait between
        // them; with 10 s, attempts start at about 0, 10 and 20 s plus execution time.
        int retries = 2;
        var retryPolicy =
            Policy
                .Handle<Exception>()
                .WaitAndRetryAsync(
                    retries,
                    retry => timeSpan,
                    (exception, _, retry, _) =>
                    {
                        _logger.LogInformation($"Exception {exception.GetType().Name} " +
                                                $"with message {exception.Message} detected on attempt {retry} of {retries}");
                    });

        return retryPolicy;
    }

    /// <summary>
    /// Builds a policy that reacts when the wrapped action throws: it posts an ApacheServiceFailed
    /// report with ApacheProxyRunning false and the given problem type.
    /// </summary>
    public IAsyncPolicy CreateApacheProblemFallback(string problemType)
    {
        ApacheServiceFailed apacheError = new()
        {
            ApacheProxyRunning = false,
            ProblemType = problemType,
        };
        using var scope = _serviceProvider.CreateScope();
        var endpointHttpClientService = scope.ServiceProvider.GetRequiredService<IEndpointHttpClientService>();
        
        var fallback = Policy
            .Handle<Exception>()
            .FallbackAsync(
                fallbackAction: (cancellationToken) => { return endpointHttpClientService.PostApacheConfigStatus(apacheError, cancellationToken); },
                onFallbackAsync: ex => {
                    // onFallbackAsync runs before the fallback action, so the cause is already set
                    // on the shared report when it is posted. The inner exception's message is
                    // preferred when there is one.
                    apacheError.Cause = ex.InnerException?.Message ?? ex.Message;
                    _logger.LogError("Could not restart {serviceName}. Got exception: {error}", apacheHttpProxyService.ServiceName, ex.Message);
                    ReportedApacheError = true;
                    return Task.CompletedTask;
                });
        return fallback;
    }

    private async Task WaitForStatusAsync(ServiceControllerStatus desiredStatus, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Elapsed time is checked before each 250 ms delay, so the wait can run past the timeout
        // by up to one delay. Cancellation surfaces from Task.Delay as an
        // OperationCanceledException.
        var start = DateTime.UtcNow;
        apacheHttpProxyService.Refresh();
        while (apacheHttpProxyService.Status != desiredStatus)
        {
            if (DateTime.UtcNow - start > timeout)
                throw new System.ServiceProcess.TimeoutException($"Failed to wait for {apacheHttpProxyService.ServiceName} to change status to {desiredStatus}.");

            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            apacheHttpProxyService.Refresh();
        }
    }
    
    public string GetContentRoot()
    {
        // Without a debugger attached, the root is the folder of the running executable; with a
        // debugger attached, a fixed path is used instead.
        var contentRoot = !Debugger.IsAttached
            ? Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName) ?? throw new InvalidOperationException("Content root cannot be null")
            : @"C:\garrato\GarratoEndpointSecurity\EndpointSecurity.Client";
        return contentRoot;
    }
}
