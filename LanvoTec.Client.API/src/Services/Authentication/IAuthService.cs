using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.Entities;

namespace LanvoTec.Client.API.Services.Authentication
{
    public interface IAuthService
    {
        Task<ClientToken> GetClientToken();
        Task<ClientToken> ForceRefreshClientToken();
    }
}
