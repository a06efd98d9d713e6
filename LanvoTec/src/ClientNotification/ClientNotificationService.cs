using System.Text.Json;
using LanvoTec.Client.Common;
using LanvoTec.Messages;
using MediatR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LanvoTec.ClientNotification
{
    /// <summary>
    /// Connects to the LanvoTec client's hub as ClientName and stays connected. NotifyClient becomes
    /// a LanvoTecNotification (or, for the topic RetrieveLogs, a LanvoTecRetrieveLogs), the LiveLink
    /// status becomes LanvoTecConnectionOpened/Closed, CarrierChanged a LanvoTecCarrierChanged.
    /// </summary>
    public class ClientNotificationService : BackgroundService
    {
        private const string RetrieveLogsTopic = "RetrieveLogs";
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private readonly ClientNotificationOptions _options;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<ClientNotificationService> _logger;
        private int _online;

        public ClientNotificationService(IOptions<ClientNotificationOptions> options, IServiceProvider serviceProvider, ILogger<ClientNotificationService> logger)
        {
            _options = options.Value;
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var separator = _options.LanvoTecUrl.Contains('?') ? "&" : "?";
            await using var connection = new HubConnectionBuilder()
                .WithUrl($"{_options.LanvoTecUrl}{separator}{ClientLink.ClientNameQueryKey}={Uri.EscapeDataString(_options.ClientName)}")
                .WithAutomaticReconnect(new RetryForeverPolicy())
                .Build();

            connection.On<string, string?>("NotifyClient", NotifyClient);
            connection.On<bool>("LiveLinkStatus", SetOnline);
            connection.On<LanvoTecCarrierChanged>("CarrierChanged", carrierChanged => Publish(carrierChanged));
            connection.Reconnecting += _ => SetOnline(false);
            connection.Closed += _ => SetOnline(false);

            // Automatic reconnect only covers a connection that was once open.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await connection.StartAsync(stoppingToken);
                    _logger.LogInformation("Connected to LanvoTec on {Url} as {ClientName}", _options.LanvoTecUrl, _options.ClientName);
                    break;
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogWarning("Unable to connect to LanvoTec on {Url}: {ErrorMessage}. Retrying in {Seconds} seconds",
                        _options.LanvoTecUrl, ex.Message, RetryDelay.TotalSeconds);
                    await Task.Delay(RetryDelay, stoppingToken);
                }
            }

            await Task.Delay(Timeout.Infinite, stoppingToken);
        }

        private Task NotifyClient(string topic, string? message)
        {
            if (topic == RetrieveLogsTopic)
            {
                return Publish(JsonSerializer.Deserialize<LanvoTecRetrieveLogs>(message!, JsonOptions)!);
            }

            if (_options.MessageTypes.Count > 0 && !_options.MessageTypes.Contains(topic))
            {
                _logger.LogDebug("Ignoring LanvoTec notification {Topic}", topic);
                return Task.CompletedTask;
            }

            return Publish(new LanvoTecNotification(topic, message));
        }

        /// <summary>
        /// Publishes only a change, so a repeated status does not repeat the notification.
        /// </summary>
        private Task SetOnline(bool online)
        {
            if ((Interlocked.Exchange(ref _online, online ? 1 : 0) == 1) == online)
            {
                return Task.CompletedTask;
            }

            _logger.LogInformation("LanvoTec connection {Status}", online ? "opened" : "closed");
            return online ? Publish(new LanvoTecConnectionOpened()) : Publish(new LanvoTecConnectionClosed());
        }

        /// <summary>
        /// Handlers run off the connection's receive loop, so a slow handler does not hold up the
        /// messages after it.
        /// </summary>
        private Task Publish(INotification notification)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    using var scope = _serviceProvider.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<IMediator>().Publish(notification);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Handling {Notification} from LanvoTec failed: {ErrorMessage}", notification.GetType().Name, ex.Message);
                }
            });

            return Task.CompletedTask;
        }

        private class RetryForeverPolicy : IRetryPolicy
        {
            public TimeSpan? NextRetryDelay(RetryContext retryContext)
            {
                return TimeSpan.FromSeconds(Math.Min(30, retryContext.PreviousRetryCount * 5));
            }
        }
    }
}
