using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.Services.ServiceStatus
{
    public interface IServiceStatusService<in T>
    {
        Task ReportServiceStatus(T status, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Sends a service's status report to the LanvoTec client under the service's name.
    /// </summary>
    public class ServiceStatusService<T> : IServiceStatusService<T>
    {
        private readonly ILanvoTecClientService _lanvoTecClientService;
        private readonly string _serviceName;

        public ServiceStatusService(ILanvoTecClientService lanvoTecClientService, string serviceName)
        {
            _lanvoTecClientService = lanvoTecClientService;
            _serviceName = serviceName;
        }

        public Task ReportServiceStatus(T status, CancellationToken cancellationToken)
        {
            return _lanvoTecClientService.ReportServiceStatus(_serviceName, status, cancellationToken);
        }
    }

    public static class ServiceStatusExtensions
    {
        public static IServiceCollection AddServiceStatusReporting<T>(this IServiceCollection services, string serviceName)
        {
            services.AddTransient<IServiceStatusService<T>>(sp =>
                new ServiceStatusService<T>(sp.GetRequiredService<ILanvoTecClientService>(), serviceName));
            return services;
        }
    }
}
