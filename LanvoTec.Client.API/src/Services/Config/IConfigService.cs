using System.Threading.Tasks;

namespace LanvoTec.Client.API.Services.Config
{
    public interface IConfigService
    {
        Task<string> GetConfigAsync(string serviceName);
        Task<string> GetServiceEndpointAsync(string serviceName);
    }
}
