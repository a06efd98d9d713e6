namespace LanvoTec.Client.API.Services
{
    public interface IServiceVersionService
    {
    }

    public class ServiceVersionService : IServiceVersionService
    {
    }
}
