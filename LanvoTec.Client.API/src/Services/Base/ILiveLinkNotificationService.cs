namespace LanvoTec.Client.API.Services.Base
{
    public interface ILiveLinkNotificationService
    {
        void Notify(string topic, string message);
    }
}
