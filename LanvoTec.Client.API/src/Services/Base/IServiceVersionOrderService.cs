namespace LanvoTec.Client.API.Services.Base
{
    public interface IServiceVersionOrderService
    {
    }

    public class ServiceVersionOrderService : IServiceVersionOrderService
    {
    }
}
