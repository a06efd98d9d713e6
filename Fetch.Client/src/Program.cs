/*
 * Starts the host either as an operating-system service or, when a debugger is attached or
 * --console is passed, as a console application, with the working directory set to the content
 * root. CreateHostBuilder configures file and JSON logging and registers the HTTP clients, two
 * bounded message channels, the shared ConfigurationContext, the background services and
 * MetadataReporter. IsService must be set before anything calls GetContentRoot, because that flag
 * decides whether the content root is the current directory or the executable's folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Channels;
using System.Threading.Tasks;
using LanvoTec.ClientNotification;
using LanvoTec.RunAsService;
using LanvoTec.Serilog;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Services.ServiceStatus;
using LanvoTec.Utils;
using Fetch.Client.Configuration;
using Fetch.Client.Model;
using Fetch.Client.Service;
using Fetch.Client.ServiceStatusReporting;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Fetch.Client;

public class Program
{
    private const string LogFileName = "Fetch-Client-.log";
    private const string ServiceName = "GarratoSyslogCollector";
    public static async Task Main(string[] args)
    {
        // Console mode is chosen when a debugger is attached or --console is among the arguments;
        // anything else runs as a service.
        IsService = !Debugger.IsAttached && !args.Contains("--console");

        // Relative paths used elsewhere, such as Metadata.json, then resolve against the content
        // root rather than the directory the process was started from.
        Directory.SetCurrentDirectory(GetContentRoot());


        try
        {
            var builder = CreateHostBuilder();

            if (IsService)
            {
                await builder
                    .RunServiceAsync(ServiceInfoHelper.GetServiceInfo(ServiceName, Assembly.GetExecutingAssembly()))
                    .ConfigureAwait(false);
            }
            else
            {
                await builder.RunConsoleAsync().ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            // Exceptions from building or running the host end Main after being written to the
            // console; they are not rethrown.
            Console.WriteLine("Host terminated unexpectedly.");
            Console.WriteLine(e);
        }
    }

    private static IHostBuilder CreateHostBuilder() =>
        Host.CreateDefaultBuilder()
            .UseLanvoTecLogging(cfg =>
            {
                cfg.FileLoggingEnabled = true;
                // Both log paths are built from the content root, so logs land in a logs folder
                // beside the program when running as a service.
                cfg.FileLoggingFormat = Path.Combine(GetContentRoot(), "logs", LogFileName);
                cfg.FileLoggingRetainDays = 31;
                cfg.JsonFileLoggingEnabled = true;
                cfg.JsonFileLoggingFormat = Path.Combine(GetContentRoot(), "logs/json", LogFileName);
                if (!IsService)
                {
                    // Console output is enabled only in console mode.
                    cfg.ConsoleLogEnabled = true;
                }

                cfg.PropertiesToRemove = new[] { "ActionId", "ActionName", "ConnectionId", "CorrelationId" };
            })
            .ConfigureServices(
                (hostContext, services) =>
                {
                    services.AddPushLogsOnRequestFromServer();
                    services.AddMediatR(config => { config.RegisterServicesFromAssembly(Assembly.GetExecutingAssembly()); });

                    services.AddClientNotification(options =>
                    {
                        options.ClientName = $"{ServiceName}.Client";
                        options.LanvoTecUrl = hostContext.Configuration["ShipClientUrl"] + "/clientLink";
                    });

                    services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(httpClient =>
                    {
                        httpClient.BaseAddress = new Uri(hostContext.Configuration["ShipClientUrl"]!);
                    });
                    // Every request from this named client carries these three transfer headers.
                    // MetadataReporter depends on that, because it posts only a body to
                    // /api/transfertask.
                    services.AddHttpClient(name: "LinkTransferClientMetadata", httpClient =>
                    {
                        httpClient.BaseAddress = new Uri(hostContext.Configuration["LinkTransferUrl"]!);
                        httpClient.DefaultRequestHeaders.Add("Garrato-Transfer-Version", "1");
                        httpClient.DefaultRequestHeaders.Add("Garrato-Transfer-Topic", "syslog-metadata");
                        httpClient.DefaultRequestHeaders.Add("Garrato-Transfer-MIME", "application/json");
                    });
                    services.AddHttpClient(name: "LinkTransferClientTopic", httpClient =>
                    {
                        httpClient.BaseAddress = new Uri(hostContext.Configuration["LinkTransferUrl"]!);
                    });
                    // Holds at most 5000 items, and when full the oldest item is dropped instead
                    // of making the writer wait. SingleWriter = true requires that only one
                    // component writes to this channel at a time.
                    services.AddSingleton(Channel.CreateBounded<FilterMessage>(new BoundedChannelOptions(5000)
                        { SingleWriter = true, FullMode = BoundedChannelFullMode.DropOldest }));
                    // The reader and writer are both taken from the same singleton channel, so
                    // whatever injects either one shares that channel.
                    services.AddSingleton(svc => svc.GetRequiredService<Channel<FilterMessage>>().Reader);
                    services.AddSingleton(svc => svc.GetRequiredService<Channel<FilterMessage>>().Writer);
                    // Same capacity and drop-oldest policy as the channel above, but several
                    // writers are allowed.
                    services.AddSingleton(Channel.CreateBounded<SenderMessage>(new BoundedChannelOptions(5000)
                        { FullMode = BoundedChannelFullMode.DropOldest }));
                    services.AddSingleton(svc => svc.GetRequiredService<Channel<SenderMessage>>().Reader);
                    services.AddSingleton(svc => svc.GetRequiredService<Channel<SenderMessage>>().Writer);

                    services.AddSingleton<ConfigurationContext>();
                    services.AddHostedService<ConfigurationPollerService>();
                    services.AddHostedService<ListenerService>();
                    services.AddHostedService<FilterService>();
                    services.AddHostedService<SenderService>();

                    services.AddServiceStatusReporting<ServiceStatusReport>("Fetch");
                    services.AddHostedService<ServiceStatusHostedService>();
                    services.AddSingleton<ServiceStatus>();

                    services.AddReportVersionToLanvoTecClient(ServiceName, GetContentRoot(),
                        Assembly.GetExecutingAssembly());

                    // Registered once as a singleton and then as a hosted service through that
                    // same instance. Code that injects MetadataReporter to call RegisterTraffic or
                    // RegisterId therefore updates the object whose loop sends the reports.
                    services.AddSingleton<MetadataReporter>();
                    services.AddHostedService(serviceProvider => serviceProvider.GetService<MetadataReporter>());
                });

    /// <summary>
    /// In console mode this returns the current directory. As a service it returns the folder of
    /// the running executable and throws if that folder cannot be determined.
    /// </summary>
    internal static string GetContentRoot()
    {
        if (!IsService)
        {
            return Directory.GetCurrentDirectory();
        }

        return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)
               ?? throw new InvalidOperationException("Content root cannot be null");
    }

    private static bool IsService { get; set; }
}
