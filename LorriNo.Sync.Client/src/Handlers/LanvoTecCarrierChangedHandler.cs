/*
 * Forwards each carrier-change notification received through MediatR to the carrier detection
 * actor, which it looks up once from the Akka actor registry when the handler is built. The
 * notification's provider id, name and configured providers are passed on unchanged in a
 * ChangeCarrier message.
 */
using LanvoTec.Messages;
using LorriNo.Sync.Client.Actors.CarrierDetection;
using Akka.Actor;
using Akka.Hosting;
using MediatR;

namespace LorriNo.Sync.Client.Handlers;

public class LanvoTecCarrierChangedHandler : INotificationHandler<LanvoTecCarrierChanged>
{
    private readonly ILogger<LanvoTecCarrierChangedHandler> _logger;
    private readonly IActorRef _carrierDetectionActor;

    public LanvoTecCarrierChangedHandler(IActorRegistry actorRegistry, ILogger<LanvoTecCarrierChangedHandler> logger)
    {
        _carrierDetectionActor = actorRegistry.Get<CarrierDetectionActor>();
        _logger = logger;
    }

    public Task Handle(LanvoTecCarrierChanged notification, CancellationToken cancellationToken)
    {
        if (notification is null)
        {
            return Task.CompletedTask;
        }

        // A provider id equal to its default value is read as having no available carrier; this
        // only changes what is logged.
        if (notification.ProviderId != default)
            _logger.LogDebug("Handling carrier change notification, active carrier: {ActiveCarrier}", notification.ProviderName);
        else
            _logger.LogDebug("Handling carrier change notification; no available carrier");

        // Tell is fire-and-forget, so the handler completes without waiting for the actor to
        // process the change.
        _carrierDetectionActor.Tell(new CarrierDetectionMessages.ChangeCarrier(notification.ProviderId, notification.ProviderName, notification.ConfiguredProviders));

        return Task.CompletedTask;
    }
}
