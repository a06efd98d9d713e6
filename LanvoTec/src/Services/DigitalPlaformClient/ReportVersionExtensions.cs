using System.Reflection;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using LanvoTec.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Services.DigitalPlaformClient
{
    public static class ReportVersionExtensions
    {
        /// <summary>
        /// Tells the LanvoTec client, once the host has started, which version of the service runs
        /// from contentRoot.
        /// </summary>
        public static IServiceCollection AddReportVersionToLanvoTecClient(this IServiceCollection services, string serviceName, string contentRoot, Assembly assembly)
        {
            var serviceVersion = new ServiceVersionDto(serviceName, ServiceInfoHelper.GetVersion(assembly), contentRoot);
            services.AddHostedService(sp => new ReportVersionService(sp, serviceVersion, sp.GetRequiredService<ILogger<ReportVersionService>>()));
            return services;
        }
    }

    /// <summary>
    /// Retries every minute until the LanvoTec client has taken the report.
    /// </summary>
    public class ReportVersionService : BackgroundService
    {
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(1);

        private readonly IServiceProvider _serviceProvider;
        private readonly ServiceVersionDto _serviceVersion;
        private readonly ILogger<ReportVersionService> _logger;

        public ReportVersionService(IServiceProvider serviceProvider, ServiceVersionDto serviceVersion, ILogger<ReportVersionService> logger)
        {
            _serviceProvider = serviceProvider;
            _serviceVersion = serviceVersion;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    using var scope = _serviceProvider.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<ILanvoTecClientService>().ReportVersion(_serviceVersion, stoppingToken);
                    _logger.LogInformation("Reported {ServiceName} version {Version} to LanvoTec", _serviceVersion.ServiceName, _serviceVersion.Version);
                    return;
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogWarning("Failed to report version to LanvoTec: {ErrorMessage}", ex.Message);
                }

                await Task.Delay(RetryDelay, stoppingToken);
            }
        }
    }
}
