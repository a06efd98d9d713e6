/*
 * Holds one SignalR session to the LiveLink hub and turns its "Notify" calls into the Notification
 * event. WaitForNotificationsAsync builds the hub with CreateHubConnection, starts it and marks
 * the status provider online. It then blocks until HubConnectionClosed cancels the shared one-shot
 * token source, which also marks the status offline. Because that source cannot be reset, each
 * instance serves a single session, and the caller creates a new instance for every attempt.
 */
using LanvoTec.Client.API.Infrastructure.ClientLink;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Model.Config.API;
using LanvoTec.Client.API.Services.Authentication;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net.WebSockets;

namespace LanvoTec.Client.API.HostedServices.LiveLink;

public class Connection
{
    /// <summary>
    /// One-shot signal set by HubConnectionClosed; once cancelled it stays cancelled, so it cannot
    /// mark the end of a second session.
    /// </summary>
    private readonly CancellationTokenSource _liveLinkConnectionClosed = new CancellationTokenSource();

    private readonly IAuthService _authService;
    private readonly IConnectionStatusProvider _connectionStatusProvider;
    private readonly ILogger _logger;
    private readonly string _liveLinkUrl;

    public event EventHandler<NotifyDto> Notification;

    public Connection(IAuthService authService, IConnectionStatusProvider connectionStatusProvider, ILogger logger, string liveLinkUrl)
    {
        _authService = authService;
        _connectionStatusProvider = connectionStatusProvider;
        _logger = logger;
        _liveLinkUrl = liveLinkUrl;
    }

    public async Task WaitForNotificationsAsync(CancellationToken cancellationToken)
    {
        HubConnection liveLinkConnection = CreateHubConnection();

        // Startup gets at most 3 minutes; the linked source fires on whichever comes first, the
        // caller's token or this timeout.
        var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            _logger.LogInformation("Connecting to LiveLink server...");
            await liveLinkConnection.StartAsync(cts.Token);

            await _connectionStatusProvider.SetOnline();
            _logger.LogInformation("Connection to LiveLink established. Waiting for server notifications...");
        }
        catch (Exception e)
        {
            _logger.LogWarning("Unable to connect to LiveLink. Error: {message}", e.Message);

            await liveLinkConnection.DisposeAsync();

            try
            {
                // A start rejected for the token forces a token refresh, so the caller's next
                // attempt uses a new one; errors from the refresh are swallowed, and the method
                // returns either way.
                if (e.Message.Contains("401 (Unauthorized)"))
                {
                    await _authService.ForceRefreshClientToken();
                }

                return;
            }
            catch
            {
                return;
            }
        }

        // Blocks until HubConnectionClosed cancels the source; if the caller's token is cancelled
        // first, Wait throws OperationCanceledException instead.
        var waitTask = Task.Run(() => { _liveLinkConnectionClosed.Token.WaitHandle.WaitOne(); });
        Task.WhenAny(waitTask).Wait(cancellationToken);

        try
        {
            await liveLinkConnection.StopAsync();
            liveLinkConnection.Closed -= HubConnectionClosed;
        }
        catch (Exception e)
        {
            _logger.LogWarning("Unable to close LiveLink connection. Error: {message}", e.Message);
        }
        finally
        {
            await liveLinkConnection.DisposeAsync();
        }
    }

    private HubConnection CreateHubConnection()
    {
        var builder = new HubConnectionBuilder()
                .WithUrl(_liveLinkUrl, HttpTransportType.WebSockets, options =>
                {
                    // Asked for a token when the client connects, so the current reference token
                    // from the auth service is used rather than one captured at build time.
                    options.AccessTokenProvider = async () =>
                    {
                        ClientToken token = await _authService.GetClientToken();
                        return token.ReferenceToken;
                    };
                    options.WebSocketConfiguration = socket => socket.KeepAliveInterval = TimeSpan.FromSeconds(10);
                })
                .AddMessagePackProtocol()
                .Build();

        builder.On<NotifyDto>("Notify", dto =>
        {
            Notification?.Invoke(this, dto);
        });
        // No automatic reconnect is configured: if nothing arrives from the server within the
        // 3-minute ServerTimeout, Closed fires and this instance's wait ends.
        builder.KeepAliveInterval = TimeSpan.FromMinutes(1.5);
        builder.ServerTimeout = TimeSpan.FromMinutes(3);
        builder.Closed += HubConnectionClosed;

        return builder;
    }

    private Task HubConnectionClosed(Exception? e)
    {
        _liveLinkConnectionClosed.Cancel();
        return _connectionStatusProvider.SetOffline();
    }
}
