/*
 * Immutable payload for a carrier change: the detected provider id and name, and the array of
 * configured providers, which is stored as the same reference that was passed in.
 */
namespace LorriNo.Sync.Client.Services.CarrierDetectionServices
{
    public class CarrierChangedEventArgs : EventArgs
    {
        public CarrierChangedEventArgs(Guid providerId, string providerName, Guid[] configuredProviders)
        {
            ProviderId = providerId;
            ProviderName = providerName;
            ConfiguredProviders = configuredProviders;
        }

        public Guid ProviderId { get; }
        public string ProviderName { get; }
        public Guid[] ConfiguredProviders { get; }
    }
}
