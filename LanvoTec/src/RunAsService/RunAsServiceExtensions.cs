using LanvoTec.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LanvoTec.RunAsService
{
    /// <summary>
    /// Runs a host as a Windows service on Windows; elsewhere under systemd when systemd started
    /// the process, otherwise as a console program. beforeRun gets the built host before it starts.
    /// </summary>
    public static class RunAsServiceExtensions
    {
        public static Task RunServiceAsync(this IHostBuilder hostBuilder, ServiceInfo? serviceInfo = null)
        {
            return hostBuilder.RunAsServiceAsync(null, serviceInfo, null);
        }

        public static Task RunWindowsServiceAsync(this IHostBuilder hostBuilder, Func<IHost, Task> beforeRun, ServiceInfo serviceInfo, int shutdownTimeoutSeconds)
        {
            return hostBuilder.RunAsServiceAsync(beforeRun, serviceInfo, shutdownTimeoutSeconds);
        }

        public static async Task RunConsoleAsync(this IHostBuilder hostBuilder, Func<IHost, Task> beforeRun)
        {
            using var host = hostBuilder.UseConsoleLifetime().Build();
            await beforeRun(host).ConfigureAwait(false);
            await host.RunAsync().ConfigureAwait(false);
        }

        private static async Task RunAsServiceAsync(this IHostBuilder hostBuilder, Func<IHost, Task>? beforeRun, ServiceInfo? serviceInfo, int? shutdownTimeoutSeconds)
        {
            if (OperatingSystem.IsWindows())
            {
                hostBuilder.UseWindowsService(options =>
                {
                    if (serviceInfo != null)
                    {
                        options.ServiceName = serviceInfo.Name;
                    }
                });
            }
            else
            {
                hostBuilder.UseSystemd();
            }

            if (shutdownTimeoutSeconds != null)
            {
                hostBuilder.ConfigureServices(services => services.Configure<HostOptions>(options =>
                    options.ShutdownTimeout = TimeSpan.FromSeconds(shutdownTimeoutSeconds.Value)));
            }

            using var host = hostBuilder.Build();

            if (serviceInfo != null)
            {
                host.Services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(RunAsServiceExtensions))
                    .LogInformation("Starting service {ServiceName} version {Version}", serviceInfo.Name, serviceInfo.Version);
            }

            if (beforeRun != null)
            {
                await beforeRun(host).ConfigureAwait(false);
            }

            await host.RunAsync().ConfigureAwait(false);
        }
    }
}
