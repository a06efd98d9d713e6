/*
 * Turns connection-opened and connection-closed notifications into generic LanvoTecNotification
 * messages named startup and shutdown, each with a null payload, and publishes them back through
 * the mediator. Both handlers catch every exception from publishing and log it as a warning, so a
 * failure downstream never reaches whoever published the connection event.
 */
using LanvoTec.Messages;
using MediatR;

namespace LorriNo.Sync.Client.Handlers;

public class LanvoTecConnectionEventHandler : INotificationHandler<LanvoTecConnectionOpened>,
                                                    INotificationHandler<LanvoTecConnectionClosed>
{
    private readonly IMediator _mediator;
    private readonly ILogger<LanvoTecConnectionEventHandler> _logger;

    public LanvoTecConnectionEventHandler(IMediator mediator, ILogger<LanvoTecConnectionEventHandler> logger)
    {
        _logger = logger;
        _mediator = mediator;
    }

    public async Task Handle(LanvoTecConnectionOpened notification, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("Handling {Notification}", nameof(LanvoTecConnectionOpened));

            // The payload is null, so handlers of this notification can rely only on its name.
            var startupMessage = new LanvoTecNotification("LorriNo.Sync.Startup", null);
            await _mediator.Publish(startupMessage).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Only the exception message is logged, and the exception is swallowed rather than
            // rethrown.
            _logger.LogWarning("An unhandled exception occurred while handling {Notification}; ErrorMessage: {ErrorMessage}", "LorriNo.Sync.Startup", e.Message);
        }
    }

    public async Task Handle(LanvoTecConnectionClosed notification, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("Handling {Notification}", nameof(LanvoTecConnectionClosed));

            var shutdownMessage = new LanvoTecNotification("LorriNo.Sync.Shutdown", null);
            await _mediator.Publish(shutdownMessage).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogWarning("An unhandled exception occurred while handling {Notification}; ErrorMessage: {ErrorMessage}", "LorriNo.Sync.Shutdown", e.Message);
        }
    }
}
