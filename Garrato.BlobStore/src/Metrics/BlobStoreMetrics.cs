/*
 * Defines static instruments on one shared meter: chunk throughput counters and latency histograms
 * for stores and fetches, operation counters for fetch, store, push and pull, and a chunk reuse
 * histogram. They are created once, on first use of the class, and callers record into them
 * directly.
 */
using System.Diagnostics.Metrics;

namespace Garrato.BlobStore.Metrics;

public static class BlobStoreMetrics {
    /// <summary>
    /// Every instrument below comes from this meter, so all publish under its one name; it is
    /// declared first because static initialisers run in textual order.
    /// </summary>
    private static readonly Meter _meter =
        new("dp-blobstore-service");

    public static Counter<double> StoreThroughput { get; } = _meter.CreateCounter<double>(
        "blobstore.chunks_throughput.store",
        "chunks",
        "Throughput of chunks stored to MongoDB");

    public static Histogram<double> StoreLatency { get; } = _meter.CreateHistogram<double>(
        "blobstore.chunks_latency.store",
        "milliseconds",
        "Latency of chunks stored to MongoDB");

    public static Counter<double> FetchThroughput { get; } = _meter.CreateCounter<double>(
        "blobstore.chunks_throughput.fetch",
        "chunks",
        "Throughput of chunks fetched from MongoDB");

    public static Histogram<double> FetchLatency { get; } = _meter.CreateHistogram<double>(
        "blobstore.chunks_latency.fetch",
        "milliseconds",
        "Latency of chunks fetched from MongoDB");

    /// <summary>
    /// Despite the Current prefix this is a Counter, not an up-down counter, so it keeps a running
    /// total rather than a live count.
    /// </summary>
    public static Counter<long> CurrentFetchOperations { get; } = _meter.CreateCounter<long>(
        "blobstore.fetch_operations_count",
        "operations",
        "Number of fetch operations");

    public static Counter<long> CurrentStoreOperations { get; } = _meter.CreateCounter<long>(
        "blobstore.store_operations_count",
        "operations",
        "Number of store operations");

    public static Counter<long> CurrentPushOperations { get; } = _meter.CreateCounter<long>(
    "blobstore.push_operations_count",
    "operations",
    "Number of push operations");

    public static Counter<long> CurrentPullOperations { get; } = _meter.CreateCounter<long>(
    "blobstore.pull_operations_count",
    "operations",
    "Number of pull operations");

    /// <summary>
    /// Unit is percent, so 30 reused chunks out of 120 would be recorded as 25.
    /// </summary>
    public static Histogram<double> ChunkReuseRate { get; } = _meter.CreateHistogram<double>(
         "blobstore.chunk_reuse_rate",
         "percent",
         "Percentage of chunks reused from the blob store");
}
