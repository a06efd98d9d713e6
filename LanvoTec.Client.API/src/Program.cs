using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using LanvoTec.RunAsService;
using LanvoTec.Serilog;
using LanvoTec.Utils;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace LanvoTec.Client.API
{
    public class Program
    {
        private const string ServiceName = "LanvoTec.Client";

        private static bool IsService { get; set; }

        /// <summary>
        /// Read by the registration extensions; set from the configuration before they run.
        /// </summary>
        public static ApplicationOptions ApplicationOptions { get; private set; } = new ApplicationOptions();

        /// <summary>
        /// Runs as a service unless a debugger is attached or --console is passed. The working
        /// directory becomes the content root, so the database, the logs and the activation file
        /// resolve next to the executable.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            IsService = !Debugger.IsAttached && !args.Contains("--console");
            Directory.SetCurrentDirectory(GetContentRoot());

            try
            {
                var builder = CreateHostBuilder(args.Where(arg => arg != "--console").ToArray());

                if (IsService)
                {
                    await builder.RunServiceAsync(ServiceInfoHelper.GetServiceInfo(ServiceName, Assembly.GetExecutingAssembly()));
                }
                else
                {
                    await builder.RunConsoleAsync();
                }

                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return 1;
            }
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseLanvoTecLogging(config =>
                {
                    config.FileLoggingEnabled = true;
                    config.FileLoggingFormat = Path.Combine(GetContentRoot(), "logs", "LanvoTec-Client-.log");
                    config.JsonFileLoggingEnabled = true;
                    config.JsonFileLoggingFormat = Path.Combine(GetContentRoot(), "logs", "json", "LanvoTec-Client-.log");
                    config.FileLoggingRetainDays = 31;
                    config.ConsoleLogEnabled = !IsService;
                })
                .ConfigureServices((context, services) =>
                {
                    ApplicationOptions = context.Configuration.Get<ApplicationOptions>() ?? new ApplicationOptions();
                })
                .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>());

        public static string GetContentRoot()
        {
            if (!IsService)
            {
                return Directory.GetCurrentDirectory();
            }

            return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!;
        }
    }
}
