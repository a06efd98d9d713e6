using LorriNo.Sync.Client.Common;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorriNo.Sync.Tests.Common;

public class CarrierDetectionEvaluatorTests
{
    private static readonly Guid Allowed = Guid.NewGuid(), Other = Guid.NewGuid();

    [Theory]
    [InlineData(false, true, true, "none", false, true)]   // detection disabled: never blocks
    [InlineData(true, false, false, "allowed", true, true)] // the current carrier is one the task allows
    [InlineData(true, false, false, "other", true, false)]  // a carrier the task does not allow
    [InlineData(true, true, false, "allowed", false, false)] // no carriers on the ship, blocked by the rule
    [InlineData(true, false, false, "allowed", false, true)] // no carriers on the ship, allowed by the rule
    [InlineData(true, false, true, "unknown", true, false)] // unknown carrier, blocked by the rule
    [InlineData(true, false, false, "unknown", true, true)] // unknown carrier, allowed by the rule
    public void Rules_decide_whether_the_task_may_transfer(bool enableProviders, bool blockOnNoProviders, bool blockOnUnknownProvider,
        string current, bool shipHasCarriers, bool expected)
    {
        var configuration = new SyncConfiguration
        {
            Name = "task",
            TransferRules = new TransferRules
            {
                EnableProviders = enableProviders, Providers = [Allowed],
                BlockOnNoProviders = blockOnNoProviders, BlockOnUnknownProvider = blockOnUnknownProvider
            }
        };
        var provider = current switch { "allowed" => Allowed, "other" => Other, _ => Guid.Empty };

        var result = CarrierDetectionEvaluator.Evaluate(configuration, provider, current, shipHasCarriers ? [Allowed, Other] : [], NullLogger.Instance);

        Assert.Equal(expected, result);
    }
}
