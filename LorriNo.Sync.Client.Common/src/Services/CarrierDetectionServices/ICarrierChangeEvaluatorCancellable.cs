namespace LorriNo.Sync.Client.Services.CarrierDetectionServices;

/// <summary>
/// CancellationToken is cancelled once a carrier change no longer lets the task run.
/// </summary>
public interface ICarrierChangeEvaluatorCancellable : IDisposable
{
    CancellationToken CancellationToken { get; }

    void Evaluate(Guid providerId, string providerName, Guid[] configuredProviders);
}
