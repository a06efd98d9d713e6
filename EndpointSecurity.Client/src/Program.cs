/*
 * Builds and runs a generic host, either as a Windows service or as a console app, and registers
 * logging, HTTP clients, MediatR handlers, shared channels and background workers. Main picks the
 * mode once, at startup. GetContentRoot and the logging setup both read that mode flag, so it must
 * be set before either of them runs. Windows-only services and workers are registered only when
 * the OS check passes. Everything else is registered on every platform.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using LanvoTec.ClientNotification;
using LanvoTec.Client.Common;
using LanvoTec.RunAsService;
using LanvoTec.Serilog;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Services.NetworkTestService;
using EndpointSecurity.Client.Configuration;
using EndpointSecurity.Client.Interface;
using EndpointSecurity.Client.OS;
using EndpointSecurity.Client.Processes;
using EndpointSecurity.Client.Services;
using EndpointSecurity.Client.Workers;
using MediatR;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;

namespace EndpointSecurity.Client;

public class Program
{
  /// <summary>
  /// Set only in Main. While it is still false, GetContentRoot returns the current directory.
  /// </summary>
  private static bool IsService { get; set; }
  private const string _logFileName = "EndpointSecurity.Client-.log";

  public static async Task Main(string[] args)
  {
    // Service mode is the default. It is dropped if a debugger is attached or "--console" is
    // passed, so running with "--console" and no debugger gives console mode.
    IsService = !Debugger.IsAttached && !args.Contains("--console");

    // Fix a problem when running as a service: the working directory is not the application directory
    Directory.SetCurrentDirectory(GetContentRoot());

    try
    {
      Console.WriteLine("Starting host...");

      var hostBuilder = CreateHostBuilder();

      if (IsService)
      {
        // Console mode runs until Ctrl+C or SIGTERM.
        await hostBuilder.RunServiceAsync().ConfigureAwait(false);
      }
      else
      {
        await hostBuilder.RunConsoleAsync().ConfigureAwait(false);
      }
    }
    catch (Exception ex)
    {
      // Any exception from building or running the host is only printed here, and Main then
      // completes normally.
      Console.WriteLine($"Host terminated unexpectedly.");
      Console.WriteLine(ex);
    }
  }

  private static IHostBuilder CreateHostBuilder()
  {
    // UseWindowsService has no effect when the process is not started by the Windows service
    // manager, so console runs use the same builder.
    var hostBuilder = Host.CreateDefaultBuilder().UseWindowsService();

    hostBuilder.UseLanvoTecLogging(cfg =>
        {
          cfg.FileLoggingEnabled = true;
          // Plain and JSON logs share one file name but go to separate folders under the content
          // root. The 31-day retention is set only for the plain file log.
          cfg.FileLoggingFormat = Path.Combine(GetContentRoot(), "logs", _logFileName);
          cfg.FileLoggingRetainDays = 31;
          cfg.JsonFileLoggingEnabled = true;
          cfg.JsonFileLoggingFormat = Path.Combine(GetContentRoot(), "logs/json", _logFileName);
          if (!IsService)
          {
            // Console logging is switched on only outside service mode.
            cfg.ConsoleLogEnabled = true;
          }
        })
        .ConfigureServices((context, services) =>
    {
      // Windows Only
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        services.AddSingleton<IRegistryEventListener, RegistryEventListener>();
        services.AddSingleton<IApacheService, ApacheService>();
        services.AddSingleton<IEsetManagementAgentService, EsetManagementAgentService>();
        services.AddHostedService<ApacheWorker>();
        services.AddHostedService<EsetWorker>();
        services.AddHostedService<EsetManagementAgentWorker>();
        services.AddHostedService<CloudDownloadWorker>();
      }

      // The interface is registered twice. When it is resolved, the later AddScoped registration
      // is used, because the container returns the last registration for a service type.
      services.AddHttpClient<IEndpointHttpClientService>();
      services.AddScoped<IEndpointHttpClientService, EndpointHttpClientService>();

      services.AddMediatR(config =>
      {
        config.RegisterServicesFromAssembly(System.Reflection.Assembly.GetExecutingAssembly());
        // Every handler type in the assembly is scanned, except ApacheConfigurationNotifier on
        // platforms other than Windows. The Apache services above are not registered there.
        config.TypeEvaluator = type => type != typeof(ApacheConfigurationNotifier) || RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
      });

      services.AddClientNotification(options =>
      {
        options.ClientName = "GarratoEndpointSecurity.Client";
        // If LinkClientUrl is missing, the null plus string concatenation yields just
        // "/clientLink".
        options.LanvoTecUrl = context.Configuration["LinkClientUrl"] + "/clientLink";
      });
      services.AddReportVersionToLanvoTecClient("GarratoEndpointSecurity", GetContentRoot(), System.Reflection.Assembly.GetExecutingAssembly());
      services.AddPushLogsOnRequestFromServer();

      services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(httpClient =>
      {
        // The null-forgiving operator only silences the compiler. A missing LinkClientUrl makes
        // the Uri constructor throw when the client is created.
        httpClient.BaseAddress = new Uri(context.Configuration["LinkClientUrl"]!);
      });

      // These are singletons, so writers and readers such as CloudDownloadWorker share one channel
      // instance.
      services.AddSingleton<IEsetInstalledChannel, EsetInstalledChannel>();
      services.AddSingleton<ISettingsChannel, SettingsChannel>();

      services.AddSingleton<OS.IOperatingSystem, Windows>();

      // CloudDownloadWorker waits until this service's Configuration becomes non-null.
      services.AddHostedService<ConfigurationPoller>();
      services.AddSingleton<IConfigurationService, ConfigurationService>();

      services.AddTransient<INetworkTestService, NetworkTestService>();
      services.AddTransient<IPortStatusService, PortStatusService>();
      services.AddHostedService<PortStatusWorker>();

      services.AddTransient<INetworkService, NetworkService>();
      services.AddHostedService<NetworkInformationWorker>();

      services.AddHttpClient<IEsetDownloadService, EsetDownloadService>();
      services.AddTransient<IEsetDownloadService, EsetDownloadService>();

      services.AddTransient<IDigitalSignatureValidator, DigitalSignatureValidator>();
    });

    return hostBuilder;
  }

  /// <summary>
  /// In service mode this returns the folder of the running executable, because the service's
  /// working directory is not the application folder. Otherwise it returns the current directory.
  /// It throws if the executable path has no directory part.
  /// </summary>
  internal static string GetContentRoot()
  {
    if (IsService)
    {
      var mainModule = Process.GetCurrentProcess().MainModule;
      return Path.GetDirectoryName(mainModule!.FileName) ?? throw new InvalidOperationException("Content root cannot be null");
    }

    return Directory.GetCurrentDirectory();
  }
}
