using System.Data;
using Akka.Streams.Dsl;
using Akka.Streams.Stage;
using Garrato.BlobStore.Persistence;

namespace Garrato.BlobStore.Streams.Stages;

/// <summary>
/// Extension helpers exposing the stage as a fluent streaming combinator.
/// </summary>
public static class StoreTopHashStageExtensions
{
    /// <summary>
    /// Applies the custom stage to a chunk information source.
    /// </summary>
    /// <typeparam name="TMat">Materialized value of the source.</typeparam>
    /// <param name="source">Source of chunk information records.</param>
    /// <param name="blobStorePersistence">Persistence service used to write the top hash.</param>
    /// <param name="transaction">Database transaction used during persistence.</param>
    /// <param name="storeReport">Store metrics capturing the total payload size.</param>
    /// <param name="cancellationToken">Token allowing cooperative cancellation.</param>
    /// <returns>Source emitting the generated top hash identifier.</returns>
    public static Source<Guid, TMat> StoreTopHash<TMat>(this Source<ChunkInformation, TMat> source,
        IBlobStorePersistence blobStorePersistence, IDbTransaction transaction, StoreReport storeReport,
        CancellationToken cancellationToken) =>
        source.Via(new StoreTopHashStage(blobStorePersistence, transaction, storeReport, cancellationToken));
}
