using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Services.HostServiceControl
{
    public interface IWindowsService
    {
        Task Start(string serviceName, CancellationToken cancellationToken);
        Task Stop(string serviceName, CancellationToken cancellationToken);
        Task Restart(string serviceName, CancellationToken cancellationToken);
    }
}
