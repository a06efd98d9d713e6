/*
 * Holds the last known carrier and the configured providers, and raises CarrierChanged whenever
 * ChangeCarrier runs. A MediatR notification handler forwards each LanvoTecCarrierChanged message
 * into ChangeCarrier. Before the first change, the provider is Guid.Empty named "Unknown" with no
 * configured providers.
 */
using MediatR;
using LanvoTec.Messages;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Services.CarrierDetectionServices
{
    /// <summary>
    /// Contains status about the carrier detection connectivity and currently detected carrier.
    /// </summary>
    public class CarrierDetectionNotifierService : ICarrierDetectionInformation
    {
        public event EventHandler<CarrierChangedEventArgs> CarrierChanged;

        /// <summary>
        /// Guid.Empty is default, so CarrierDetectionEvaluator treats this initial state as an
        /// unknown provider.
        /// </summary>
        private Guid _currentProviderId = Guid.Empty;
        private string _currentProviderName = "Unknown";
        private Guid[] _configuredProviders = Array.Empty<Guid>();

        public Guid CurrentProviderId => _currentProviderId;

        public string CurrentProviderName => _currentProviderName;

        public Guid[] GetConfiguredProviders() => _configuredProviders;

        /// <summary>
        /// The fields are updated before the event fires, so handlers that read the properties see
        /// the new values. Handlers run synchronously on the caller's thread before the completed
        /// task is returned.
        /// </summary>
        public Task ChangeCarrier(Guid providerId, string providerName, Guid[] configuredProviders)
        {
            _currentProviderId = providerId;
            _currentProviderName = providerName;
            _configuredProviders = configuredProviders;
            OnCarrierChanged(new CarrierChangedEventArgs(providerId, providerName, configuredProviders));
            return Task.CompletedTask;
        }

        private void OnCarrierChanged(CarrierChangedEventArgs e)
        {
            // With no subscribers this does nothing. An exception thrown by a handler propagates
            // to the caller of ChangeCarrier.
            CarrierChanged?.Invoke(this, e);
        }
    }

    public class CarrierChangeStatusServiceNotifier : INotificationHandler<LanvoTecCarrierChanged>
    {
        private readonly CarrierDetectionNotifierService _statusService;
        private readonly ILogger<CarrierChangeStatusServiceNotifier> _logger;

        public CarrierChangeStatusServiceNotifier(CarrierDetectionNotifierService statusService, ILogger<CarrierChangeStatusServiceNotifier> logger)
        {
            _logger = logger;
            _statusService = statusService;
        }

        /// <summary>
        /// Passes the notification's fields straight through; the cancellation token is not used.
        /// </summary>
        public Task Handle(LanvoTecCarrierChanged notification, CancellationToken cancellationToken)
            => _statusService.ChangeCarrier(notification.ProviderId, notification.ProviderName, notification.ConfiguredProviders);

    }
}
