namespace LanvoTec.Client.API.HostedServices.LiveLink;

public interface IConnectionStatusProvider
{
    Task SetOnline();
    Task SetOffline();
    bool IsConnected();
}
