namespace LorriNo.Sync.Client.Common;

/// <summary>
/// Which satellite carriers a task may transfer on; see CarrierDetectionEvaluator.
/// </summary>
public class TransferRules
{
    public bool EnableProviders { get; set; }

    public Guid[] Providers { get; set; } = [];

    public bool BlockOnNoProviders { get; set; }

    public bool BlockOnUnknownProvider { get; set; }
}
