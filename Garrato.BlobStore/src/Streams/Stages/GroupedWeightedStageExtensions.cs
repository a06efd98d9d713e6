using Akka.Streams.Dsl;
using Akka.Streams.Stage;

namespace Garrato.BlobStore.Streams.Stages;

/// <summary>
/// Extension methods hosting the weighted grouping stage.
/// </summary>
public static class GroupedWeightedStageExtensions
{
    /// <summary>
    /// Applies the weighted grouping stage to the provided source.
    /// </summary>
    /// <typeparam name="T">Item type emitted by the source.</typeparam>
    /// <typeparam name="TMat">Materialized value of the existing source.</typeparam>
    /// <param name="source">Upstream source to decorate.</param>
    /// <param name="maxCount">Maximum items allowed per group.</param>
    /// <param name="maxWeight">Maximum accumulated weight per group.</param>
    /// <param name="costFunction">Calculator returning the weight for an item.</param>
    /// <returns>Source emitting grouped arrays while preserving materialization.</returns>
    public static Source<IEnumerable<T>, TMat> GroupedWeighted<T, TMat>(
        this Source<T, TMat> source,
        int maxCount,
        long maxWeight,
        Func<T, long> costFunction) =>
        source.Via(new GroupedWeightedStage<T>(maxCount, maxWeight, costFunction));
}
