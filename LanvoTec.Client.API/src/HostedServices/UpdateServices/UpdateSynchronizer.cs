namespace LanvoTec.Client.API.HostedServices.UpdateServices;

/// <summary>
/// Holds the flag that a new service version order has arrived.
/// </summary>
public class UpdateSynchronizer
{
    private volatile bool _updatesAvailable;

    public bool UpdatesAvailable => _updatesAvailable;

    public void SetUpdatesAvailable()
    {
        _updatesAvailable = true;
    }
}
