/*
 * Starts the client either as a system service or in the foreground, points the working directory
 * at the content root, and builds a generic host. The host adds file logging, MediatR handlers,
 * the server notification link, an HTTP client and the background supervisor. The supervisor and
 * the MediatR notification handlers share one UnboundRunner singleton. Both the notification URL
 * and the HTTP base address come from the ShipClientUrl setting.
 */
using LanvoTec.ClientNotification;
using LanvoTec.RunAsService;
using LanvoTec.Serilog;
using LanvoTec.Services.DigitalPlaformClient;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.Diagnostics;
using System.Reflection;

namespace Protect.Client
{
    public class Program
    {
        /// <summary>
        /// GetContentRoot reads this flag to choose how it resolves paths, so the flag must be set
        /// before GetContentRoot is first called.
        /// </summary>
        private static bool IsService { get; set; }
        
        public static async Task<int> Main(string[] args)
        {
            // Service mode is the default; an attached debugger or a --console argument switches
            // to console mode instead.
            IsService = !Debugger.IsAttached && !args.Contains("--console");
            // Pins the working directory so that relative paths resolve against the content root,
            // which in service mode is the executable's folder. Examples are the logs folder and
            // the fallback configuration file.
            Directory.SetCurrentDirectory(GetContentRoot());

            try
            {
                // --console is removed before the arguments reach the host's command-line
                // configuration.
                var builder = CreateHostBuilder(args.Where(arg => arg != "--console").ToArray());

                if (IsService)
                {
                    await builder.RunServiceAsync();
                }
                else
                {
                    await builder.RunConsoleAsync();
                }

                // Exit code 0 after a normal shutdown; any exception that escapes startup or the
                // run is printed and yields 1.
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return 1;
            }
        }

        private static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseSystemd()
                .UseWindowsService()
                .UseLanvoTecLogging(config =>
                {
                    config.FileLoggingEnabled = true;
                    config.FileLoggingFormat = Path.Combine(GetContentRoot(), "logs", "Protect-Client-.log");
                    config.JsonFileLoggingEnabled = true;
                    config.JsonFileLoggingFormat = Path.Combine(GetContentRoot(), Path.Combine("logs","json"), "Protect-Client-.log");
                    config.FileLoggingRetainDays = 31;
                    // --debug matches in any letter case and empties the logging setup's
                    // NamespaceFilters collection.
                    if (args.Any((k) => k.ToLowerInvariant() == "--debug"))
                    {
                        config.NamespaceFilters.Clear();
                    }
                })
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddPushLogsOnRequestFromServer();
                    services.AddMediatR(config =>
                    {
                        config.RegisterServicesFromAssembly(Assembly.GetExecutingAssembly());
                    });
                    services.AddClientNotification(options =>
                    {
                        options.ClientName = "GarratoProtect.Client";
                        // If the ShipClientUrl setting is missing, the null value concatenates to
                        // just "/clientLink".
                        options.LanvoTecUrl = hostContext.Configuration["ShipClientUrl"] + "/clientLink";
                    });

                    services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(httpClient =>
                    {
                        // If ShipClientUrl is missing, new Uri throws at the point this typed
                        // client is configured.
                        httpClient.BaseAddress = new Uri(hostContext.Configuration["ShipClientUrl"]);
                    });

                    services.AddReportVersionToLanvoTecClient("GarratoProtect", GetContentRoot(),
                        System.Reflection.Assembly.GetExecutingAssembly());

                    services.AddHostedService<Unbound>();
                    // Singleton, so the hosted supervisor and the notification handlers lock on
                    // and drive the same runner instance.
                    services.AddSingleton<UnboundRunner>();
                });

        public static string GetContentRoot()
        {
            if (IsService)
            {
                // In service mode the root is the folder holding the running executable, rather
                // than whatever directory the process was started in.
                return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);    
            }
            else
            {
                return Directory.GetCurrentDirectory();
            }
        }
    }
}
