/*
 * Runs the LiveLink client for the life of the host. Each loop pass resolves the server URL,
 * builds a Connection from a fresh scope's auth service and status provider, and waits inside it
 * until the session ends. Incoming notifications reach EventHandler, which routes them by topic to
 * MediatR publications. After a lost or failed session the loop waits 10 seconds and starts over;
 * it ends only when the host's token is cancelled.
 */
using LanvoTec.Client.API.HostedServices.LiveLink.MessageHandlers;
using LanvoTec.Client.API.Infrastructure.ClientLink;
using LanvoTec.Client.API.Infrastructure.Messages;
using LanvoTec.Client.API.Model.Config.API;
using LanvoTec.Client.API.Services.Authentication;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Data.Common.Json;
using LanvoTec.Messages;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Runtime;

namespace LanvoTec.Client.API.HostedServices.LiveLink;

public class LiveLinkListenerService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IJsonSerializer _jsonSerializer;
    private readonly ILogger<LiveLinkListenerService> _logger;

    public LiveLinkListenerService(IServiceProvider serviceProvider, IJsonSerializer jsonSerializer, ILogger<LiveLinkListenerService> logger)
    {
        _serviceProvider = serviceProvider;
        _jsonSerializer = jsonSerializer;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Yields so the host's startup is not held up by the synchronous start of the loop.
        await Task.Yield();

        _logger.LogInformation("Starting hosted service: {client}", "LiveLink client");
        while (!cancellationToken.IsCancellationRequested)
        {
            // The scope lives for one pass, so the scoped services used by the Connection are
            // disposed and recreated on every reconnect.
            using var scope = _serviceProvider.CreateScope();
            string liveLinkUrl = await GetLiveLinkUrl(scope, cancellationToken);

            var connection = new Connection(scope.ServiceProvider.GetRequiredService<IAuthService>(),
                scope.ServiceProvider.GetRequiredService<IConnectionStatusProvider>(), _logger, liveLinkUrl);

            connection.Notification += EventHandler;
            await connection.WaitForNotificationsAsync(cancellationToken);
            connection.Notification -= EventHandler;

            if (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning("LiveLink connection was lost. Waiting {time} seconds before retrying connection...", 10);
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);

                continue;
            }

            _logger.LogInformation("Shutdown requested. LiveLink connection was closed");
        }
    }

    /// <summary>
    /// async void is required by the event signature; the catch keeps exceptions inside, because
    /// one escaping an async void method is raised on the thread pool and can end the process.
    /// </summary>
    private async void EventHandler(object? sender, NotifyDto dto)
    {
        _logger.LogInformation("LiveLink push message: {topic} : {message}", dto.Topic, dto.Message);

        try
        {
            using var scope = _serviceProvider.CreateScope();
            IMediator mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

            // Topic-specific messages are published first, and then most topics fall through to
            // the general LiveLinkNotificationMessage. For example, "NewServiceVersionOrder"
            // yields UpdatesAvailableMessage plus the general message, and an unknown topic yields
            // only the general one.
            switch (dto.Topic)
            {
                case "NewServiceVersionOrder":
                    await mediator.Publish(new UpdatesAvailableMessage()).ConfigureAwait(false);
                    break;
                case "RetrieveLogs":
                    var retrieveLogs = _jsonSerializer.Deserialize<LanvoTecRetrieveLogs>(dto.Message);
                    // Requests for other service names skip the local publish and only go out in
                    // the general notification; for this service, the return below skips the
                    // general one.
                    if (retrieveLogs.ServiceName != "LanvoTec.Client")
                    {
                        break;
                    }

                    await mediator.Publish(retrieveLogs).ConfigureAwait(false);
                    return;
                case "ClientAction.ServiceControl":
                    // On other systems the request is logged and still published as the general
                    // notification.
                    if (!OperatingSystem.IsWindows())
                    {
                        _logger.LogWarning("Service control is only supported on Windows, ignoring {topic}", dto.Topic);
                        break;
                    }
                    var serviceControlMessage = _jsonSerializer.Deserialize<ServiceControlMessage>(dto.Message);
                    await mediator.Publish(serviceControlMessage).ConfigureAwait(false);
                    break;
            }

            await mediator.Publish(new LiveLinkNotificationMessage(dto.Topic!, dto.Message!, dto.ServiceNames));
        }
        catch (Exception ex)
        {
            if (dto.ServiceNames == null)
            {
                _logger.LogWarning("Could not send message with topic {topic} and message {message}. Got exception {exception}", dto.Topic, dto.Message, ex.Message);
            }
            else
            {
                _logger.LogWarning("Could not send message with topic {topic} and message {message} to services {services}. Got exception {exception}",
                    dto.Topic, dto.Message, string.Join(", ", dto.ServiceNames), ex.Message);
            }
        }
    }

    /// <summary>
    /// Polls every 10 seconds until the cloud service reports a URL, then appends the hub path
    /// directly, so the base is expected to end with "/". The delay does not take ct, so
    /// cancellation is seen up to 10 seconds later, and then TaskCanceledException is thrown.
    /// </summary>
    private async Task<string?> GetLiveLinkUrl(IServiceScope scope, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var garratoCloudService = scope.ServiceProvider.GetService<IGarratoCloudService>()!;

            var liveLinkUri = garratoCloudService.LiveLinkUrl();
            if (liveLinkUri != null)
            {
                return liveLinkUri?.ToString() + "LiveLink";
            }

            const int delaySeconds = 10;
            _logger.LogError("Unable to get URL to LiveLink service. Retrying in {seconds} seconds.", delaySeconds);

            await Task.Delay(1000 * delaySeconds);
        }

        throw new TaskCanceledException();
    }
}
