/*
 * Controls the local Apache proxy: its enabled flag, port and routing option, starting and
 * stopping it, writing its configuration and checking that it runs. It also builds Polly retry and
 * fallback policies for Apache problems, and exposes a token for configuration changes.
 * GetContentRoot gives the directory that ConfigurationService joins with proxy-config.json.
 */
using EndpointSecurity.Client.Config;
using Polly;

namespace EndpointSecurity.Client.Interface;

public interface IApacheService
{
    bool IsProxyEnabled { get; set; }
    int ProxyPort { get; set; }
    bool RouteThroughGarratoProxy { get; set; }

    /// <summary>
    /// Boolean flag indicating whether the service has noticed that Apache is invalid 
    /// and reported
    /// </summary>
    bool ReportedApacheError { get; set; }
    Task StartService(CancellationToken cancellationToken);
    Task StopService(CancellationToken cancellationToken);
    Task WriteApacheConfigurationAsync(int port, bool routeThroughGarratoProxy);
    bool IsApacheRunning();
    Polly.Retry.AsyncRetryPolicy CreateRetryPolicy(TimeSpan timeSpan);
    IAsyncPolicy CreateApacheProblemFallback(string problemType);
    CancellationToken GetConfigChangedToken();
    Task SetProxyConfiguration(CancellationToken cancellationToken);
    void HandleConfiguration(ProxyConfiguration config, CancellationToken cancellationToken);

    string GetContentRoot();
}
