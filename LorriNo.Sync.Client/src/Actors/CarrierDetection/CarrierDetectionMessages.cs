using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.CarrierDetection;

public static class CarrierDetectionMessages
{
    public sealed record ChangeCarrier(Guid ProviderId, string ProviderName, Guid[] ConfiguredProviders);

    public sealed record EvaluateTask(ISyncConfiguration Configuration);

    public sealed record EvaluateTaskResult(Guid TaskId, bool CanRun);
}
