using System.Net.Http;
using System.Threading.Tasks;
using LanvoTec.Client.API.Services.Authentication;
using LanvoTec.Services.DigitalPlaformClient.Dto;

namespace LanvoTec.Client.API.Services.Base
{
    /// <summary>
    /// Reports the version of a local service to the cloud.
    /// </summary>
    public class ServiceVersionShoreReportService : ShoreReportService<IServiceVersionShoreReportService>, IServiceVersionShoreReportService
    {
        public ServiceVersionShoreReportService(IHttpClientFactory httpClientFactory, IGarratoCloudService garratoCloudService, IAuthService authService)
            : base(httpClientFactory, garratoCloudService, authService)
        {
        }

        public Task SendServiceVersion(ServiceVersionDto serviceVersion)
        {
            return Post("api/v1/Installation/ServiceVersion", serviceVersion);
        }
    }
}
