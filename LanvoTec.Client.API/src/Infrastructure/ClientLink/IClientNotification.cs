using System.Threading.Tasks;
using LanvoTec.Messages;

namespace LanvoTec.Client.API.Infrastructure.ClientLink
{
    /// <summary>
    /// The methods local clients handle on /clientLink.
    /// </summary>
    public interface IClientNotification
    {
        Task NotifyClient(string topic, string? message);
        Task LiveLinkStatus(bool status);
        Task CarrierChanged(LanvoTecCarrierChanged carrierChanged);
    }
}
