/*
 * Keeps the LiveLink online flag and pushes every change to all clients of the local
 * ClientLinkHub.
 */
using LanvoTec.Client.API.Infrastructure.ClientLink;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.Client.API.HostedServices.LiveLink;

public class ConnectionStatusProvider : IConnectionStatusProvider
{
    private bool _isConnected;

    private readonly IServiceProvider _serviceProvider;

    public ConnectionStatusProvider(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _isConnected = false;
    }

    public async Task SetOnline()
    {
        await ChangeConnected(true);
    }

    public async Task SetOffline()
    {
        await ChangeConnected(false);
    }

    public bool IsConnected()
    {
        return _isConnected;
    }

    /// <summary>
    /// The flag is set before the broadcast, so IsConnected already reports the new state if the
    /// push throws; the hub context is resolved from a fresh scope on each change.
    /// </summary>
    private async Task ChangeConnected(bool status)
    {
        _isConnected = status;

        using var scope = _serviceProvider.CreateScope();
        var clientLink = scope.ServiceProvider.GetRequiredService<IHubContext<ClientLinkHub, IClientNotification>>();
        await clientLink.Clients.All.LiveLinkStatus(status);
    }
}
