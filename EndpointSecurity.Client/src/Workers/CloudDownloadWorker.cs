/*
 * Installs ESET security software when it is missing and the configuration allows automatic
 * download. Each pass reads one installed flag from the shared channel and waits for the
 * configuration service to have loaded proxy configuration. It then picks an installer URL by OS
 * type, downloads the installer and runs it, reporting progress through the endpoint HTTP client
 * service. Download and run failures lead to a retry on a later pass. Installer failures and
 * exceptions back off for five minutes, while the "already installed" and "not configured" cases
 * wait ten seconds.
 */
using EndpointSecurity.Client.Config;
using EndpointSecurity.Client.Enums;
using EndpointSecurity.Client.Interface;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EndpointSecurity.Client.Workers;

public class CloudDownloadWorker : BackgroundService
{
  private readonly IEsetInstalledChannel _esetInstalledChannel;
  private readonly IConfigurationService _configurationService;
  private readonly OS.IOperatingSystem _operatingSystem;
  private readonly IServiceProvider _serviceProvider;
  private readonly ILogger<CloudDownloadWorker> _logger;

  private const string _workerName = "Cloud Deploy Worker";
  private const string _fileName = "eset_installer.exe";

  private readonly TimeSpan _errorDelay;
  private readonly TimeSpan _configDelay;

  /// <summary>
  /// Cleared only in the not-configured branch. Until that branch runs, "ESET is not installed" is
  /// logged on every pass.
  /// </summary>
  private bool _firstRun;


  public CloudDownloadWorker(IEsetInstalledChannel esetInstalledChannel, IConfigurationService configurationService, OS.IOperatingSystem operatingSystem, IServiceProvider serviceProvider, ILogger<CloudDownloadWorker> logger)
  {
    _esetInstalledChannel = esetInstalledChannel;
    _configurationService = configurationService;
    _operatingSystem = operatingSystem;
    _serviceProvider = serviceProvider;
    _logger = logger;
    _errorDelay = TimeSpan.FromMinutes(5);
    _configDelay = TimeSpan.FromSeconds(10);
    _firstRun = true;
  }

  protected override async Task ExecuteAsync(CancellationToken cancellationToken)
  {
    // One scope covers the whole run, so the scoped services resolved below live as long as the
    // worker. They are disposed when ExecuteAsync returns.
    using var scope = _serviceProvider.CreateScope();

    // A missing registration surfaces as NullReferenceException carrying the interface name.
    var esetDownloadService = scope.ServiceProvider.GetService<IEsetDownloadService>() ?? throw new NullReferenceException(nameof(IEsetDownloadService));
    var endpointHttpClientService = scope.ServiceProvider.GetService<IEndpointHttpClientService>() ?? throw new NullReferenceException(nameof(IEndpointHttpClientService));

    while (!cancellationToken.IsCancellationRequested)
    {
      try
      {
        // ReadAsync waits until a writer posts a value, so the channel's writer sets the pace of
        // this loop. Each value is consumed once, and true means ESET is installed.
        if (await _esetInstalledChannel.Reader.ReadAsync(cancellationToken))
        {
          _logger.LogDebug("{WorkerName} - ESET is already installed. Waiting for work.", _workerName);
          await Task.Delay(_configDelay, cancellationToken);
          continue;
        }

        if (_firstRun)
        {
          _logger.LogInformation("{WorkerName} - ESET is not installed.", _workerName);
        }

        var config = _configurationService.Configuration;
        // Verify that proxy configuration is available
        while (config is null)
        {
          // Polls every 10 seconds until the configuration service has loaded configuration.
          _logger.LogWarning("{WorkerName} - Proxy configuration was not loaded yet. Retrying in {ConfigDelay} seconds", _workerName, _configDelay.TotalSeconds);
          await Task.Delay(_configDelay, cancellationToken);
          config = _configurationService.Configuration;
        }

        if (!config.DownloadAutomatically)
        {
          if (_firstRun)
          {
            _logger.LogInformation("{WorkerName} - This installation is not configured to download and install ESET security software automatically.", _workerName);
            _firstRun = false;
          }

          // Re-checks after 10 seconds. The next pass first waits for another value on the
          // channel.
          await Task.Delay(_configDelay, cancellationToken);
          continue;
        }

        _logger.LogInformation("{WorkerName} - This installation is configured to download and install ESET security software automatically.", _workerName);

        // Get the url of the file to download
        var downloadUrl = GetDownloadUrl(config);

        // If the download reports failure, the pass ends with no delay. The next pass still waits
        // on the channel first.
        _logger.LogInformation("{WorkerName} - Downloading ESET Endpoint Security from: {DownloadUrl}", _workerName, downloadUrl);

        // Download the ESET installer
        if (!await esetDownloadService.DownloadEsetInstaller(_fileName, downloadUrl, cancellationToken))
        {
          // Continue (attempt retry) if the download fails.
          continue;
        }

        // Run the installer if the download succeeds
        if (!await RunEsetInstaller(_fileName, endpointHttpClientService, cancellationToken))
        {
          // A failed installation waits 5 minutes before the next attempt.
          _logger.LogError("{WorkerName} - ESET installation failed... Retrying in {Delay} minutes", _workerName, _errorDelay.TotalMinutes);
          await Task.Delay(_errorDelay, cancellationToken);
          continue;
        }
      }
      catch (TaskCanceledException)
      {
        // A TaskCanceledException from any wait ends the loop and leads to the shutdown log below.
        _logger.LogInformation("{WorkerName} - Worker was cancelled", _workerName);
        break;
      }
      catch (Exception ex)
      {
        _logger.LogError("{WorkerName} - Error={Message}. Retrying in {Delay} minutes", _workerName, ex.Message, _errorDelay.TotalMinutes);
        // This wait uses the stopping token. If shutdown happens during it, the cancellation
        // escapes ExecuteAsync and the shutdown log is skipped.
        await Task.Delay(_errorDelay, cancellationToken);
        continue;
      }
    }

    _logger.LogInformation("{WorkerName} - Worker Shutdown - Cancelled={Cancelled}", _workerName, cancellationToken.IsCancellationRequested);
  }

  /// <summary>
  /// Determines which version of ESET security software to install based on operating system type and whether or not it's 64-bit or 32-bit
  /// </summary>
  /// <param name="proxyConfiguration"></param>
  /// <returns></returns>
  protected Uri GetDownloadUrl(ProxyConfiguration proxyConfiguration)
  {
    // The server check comes first. A 64-bit Windows Server therefore gets ServerSecurityUri, and
    // only non-server systems are split by bitness, into EndpointSecurityUri or
    // EndpointSecurity32bitUri.
    if (_operatingSystem.IsWindowsServer())
    {
      _logger.LogInformation("{WorkerName} - Detected Server operating system.", _workerName);
      return proxyConfiguration.ServerSecurityUri;
    }

    if (_operatingSystem.Is64Bit())
    {
      _logger.LogInformation("{WorkerName} - Detected Windows 64-bit operating system.", _workerName);
      return proxyConfiguration.EndpointSecurityUri;
    }

    _logger.LogInformation("{WorkerName} - Detected Windows 32-bit operating system.", _workerName);
    return proxyConfiguration.EndpointSecurity32bitUri;
  }

  /// <summary>
  /// Run the ESET installer and catch any errors from it
  /// </summary>
  /// <param name="fileName">Name of the installer binary to run</param>
  /// <param name="endpointHttpClientService">Service which will post the installation status back to the API</param>
  /// <param name="cancellationToken"></param>
  protected async Task<bool> RunEsetInstaller(string fileName, IEndpointHttpClientService endpointHttpClientService, CancellationToken cancellationToken)
  {
    _logger.LogInformation("{WorkerName} - Running ESET installer.", _workerName);

    // The start status is posted outside the try. If it throws, the exception goes to
    // ExecuteAsync's general catch and its 5-minute back-off.
    await endpointHttpClientService.PostEsetInstallationStatus(EEsetInstallationStatus.InstallationStarted, 100, cancellationToken);

    try
    {
      var exitCode = await _operatingSystem.RunEsetInstaller(fileName, cancellationToken);
      // A non-zero exit code counts as failure. The failed status is posted together with that
      // exit code.
      if (exitCode != 0)
      {
        _logger.LogError("{WorkerName} - ESET installer exited with code: {ExitCode}", _workerName, exitCode);
        await endpointHttpClientService.PostEsetInstallationStatus(EEsetInstallationStatus.InstallationFailed, 100, exitCode, cancellationToken);
        return false;
      }

      _logger.LogInformation("{WorkerName} - Completed ESET installer.", _workerName);
      await endpointHttpClientService.PostEsetInstallationStatus(EEsetInstallationStatus.InstallationCompleted, 100, cancellationToken);

      return true;
    }
    catch (Exception ex)
    {
      _logger.LogError("{WorkerName} - Error running ESET installer. Error={Message}", _workerName, ex.Message);
      // On an exception the failed status is posted without an exit code. If this post itself
      // throws, the error reaches ExecuteAsync's catch.
      await endpointHttpClientService.PostEsetInstallationStatus(EEsetInstallationStatus.InstallationFailed, 100, cancellationToken);
      return false;
    }
  }
}
