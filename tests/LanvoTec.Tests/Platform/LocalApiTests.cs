using System.Threading.Channels;
using LanvoTec.Client.Common;
using LanvoTec.ClientNotification;
using LanvoTec.Handlers;
using LanvoTec.Messages;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Utils;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LanvoTec.Tests.Platform;

/// <summary>
/// The platform client against an in-test local API: token routes, a config route that answers
/// encrypted, a route that wants the fresh token, and the /clientLink hub.
/// </summary>
public class LocalApiTests : IAsyncLifetime
{
    static readonly Guid TaskId = Guid.NewGuid();
    readonly List<string?> _authorizations = new();
    WebApplication _app = null!;
    string _url = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<IUserIdProvider, ClientNameUserIdProvider>();
        _app = builder.Build();
        _app.MapGet("/Token", () => "stale");
        _app.MapGet("/ForceNewToken", () => "fresh");
        _app.MapGet("/config/service/{name}", (string name) => CredentialEncryption.Encrypt($"{{\"{TaskId}\":{{\"name\":\"{name}\"}}}}"));
        _app.MapGet("/protected", (HttpRequest request) =>
        {
            _authorizations.Add(request.Headers.Authorization);
            return request.Headers.Authorization == "Bearer fresh" ? Results.Ok() : Results.Unauthorized();
        });
        _app.MapHub<TestHub>("/clientLink");
        await _app.StartAsync();
        _url = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    LanvoTecClientService Client() => new(new HttpClient { BaseAddress = new Uri(_url) });

    [Fact]
    public async Task GetConfigs_returns_what_the_route_returned()
    {
        var configs = await Client().GetConfigs("LorriNo.Sync");

        Assert.Equal("LorriNo.Sync", configs[TaskId]["name"]!.GetValue<string>());
    }

    [Fact]
    public async Task AuthHandler_sends_the_token_and_retries_once_with_a_new_one_on_401()
    {
        using var http = new HttpClient(new AuthHandler(Client()) { InnerHandler = new HttpClientHandler() });

        var response = await http.GetAsync(_url + "/protected");

        Assert.True(response.IsSuccessStatusCode);
        Assert.Equal(new[] { "Bearer stale", "Bearer fresh" }, _authorizations);
    }

    [Fact]
    public async Task Notifications_from_the_hub_are_published_for_the_subscribed_topics()
    {
        var received = Channel.CreateUnbounded<LanvoTecNotification>();
        await using var provider = new ServiceCollection().AddLogging().AddSingleton(received)
            .AddMediatR(c => c.RegisterServicesFromAssemblyContaining<LocalApiTests>())
            .AddClientNotification(o =>
            {
                o.ClientName = "Test.Client";
                o.LanvoTecUrl = _url + "/clientLink";
                o.MessageTypes.Add("Test.Topic");
            }).BuildServiceProvider();
        var service = provider.GetRequiredService<IHostedService>();
        await service.StartAsync(default);

        var notification = await received.Reader.ReadAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
        await Task.Delay(300);
        await service.StopAsync(default);

        Assert.Equal(("Test.Topic", "hello"), (notification.Topic, notification.Message));
        Assert.False(received.Reader.TryRead(out _));
    }

    public class Recorder(Channel<LanvoTecNotification> received) : INotificationHandler<LanvoTecNotification>
    {
        public Task Handle(LanvoTecNotification notification, CancellationToken ct) => received.Writer.WriteAsync(notification, ct).AsTask();
    }

    class ClientNameUserIdProvider : IUserIdProvider
    {
        public string? GetUserId(HubConnectionContext connection) => connection.GetHttpContext()?.Request.Query[ClientLink.ClientNameQueryKey];
    }

    class TestHub : Hub
    {
        public override async Task OnConnectedAsync()
        {
            await Clients.User("Test.Client").SendAsync("NotifyClient", "Other.Topic", "ignored");
            await Clients.User("Test.Client").SendAsync("NotifyClient", "Test.Topic", "hello");
        }
    }
}
