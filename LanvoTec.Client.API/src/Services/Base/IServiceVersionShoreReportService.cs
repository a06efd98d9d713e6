using System.Threading.Tasks;
using LanvoTec.Services.DigitalPlaformClient.Dto;

namespace LanvoTec.Client.API.Services.Base
{
    public interface IServiceVersionShoreReportService
    {
        Task SendServiceVersion(ServiceVersionDto serviceVersion);
    }
}
