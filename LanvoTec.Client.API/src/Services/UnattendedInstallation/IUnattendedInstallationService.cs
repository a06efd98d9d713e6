using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Client.API.Services.UnattendedInstallation.Dto;

namespace LanvoTec.Client.API.Services.UnattendedInstallation
{
    public interface IUnattendedInstallationService
    {
        Task<ActivatedInstallationDto> ActivateInstallation(ActivateUnattendedInstallationDto request, CancellationToken cancellationToken);
    }
}
