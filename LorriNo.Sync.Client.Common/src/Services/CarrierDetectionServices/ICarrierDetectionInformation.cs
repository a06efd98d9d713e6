namespace LorriNo.Sync.Client.Services.CarrierDetectionServices;

/// <summary>
/// The carrier currently detected and the carriers configured on the ship.
/// </summary>
public interface ICarrierDetectionInformation
{
    Guid CurrentProviderId { get; }

    string CurrentProviderName { get; }

    Guid[] GetConfiguredProviders();
}
