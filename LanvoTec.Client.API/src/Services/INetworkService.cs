namespace LanvoTec.Client.API.Services
{
    public interface INetworkService
    {
    }

    public class NetworkService : INetworkService
    {
    }
}
