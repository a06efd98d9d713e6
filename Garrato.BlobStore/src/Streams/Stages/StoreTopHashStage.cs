using System.Data;
using Akka.Streams;
using Akka.Streams.Dsl;
using Akka.Streams.Stage;
using Garrato.BlobStore.Persistence;

namespace Garrato.BlobStore.Streams.Stages;

/// <summary>
/// Custom stage that captures the final chunk hash and persists it as the model's top hash.
/// </summary>
public class StoreTopHashStage : GraphStage<FlowShape<ChunkInformation, Guid>>
{
    /// <summary>
    /// Inlet receiving chunk metadata.
    /// </summary>
    private Inlet<ChunkInformation> In { get; } = new("StoreTopHashStage.In");
    /// <summary>
    /// Outlet emitting the generated top hash identifier.
    /// </summary>
    private Outlet<Guid> Out { get; } = new("StoreTopHashStage.Out");

    /// <summary>
    /// Creates the stage instance with the dependencies required to persist the top hash.
    /// </summary>
    /// <param name="blobStorePersistence">Persistence layer writing the top hash.</param>
    /// <param name="transaction">Database transaction guarding the write.</param>
    /// <param name="storeReport">Aggregates chunk statistics used for persistence.</param>
    /// <param name="cancellationToken">Token cooperatively cancelling the database write.</param>
    public StoreTopHashStage(IBlobStorePersistence blobStorePersistence, IDbTransaction transaction, StoreReport storeReport, CancellationToken cancellationToken)
    {
        BlobStorePersistence = blobStorePersistence;
        Transaction = transaction;
        StoreReport = storeReport;
        CancellationToken = cancellationToken;
        Shape = new FlowShape<ChunkInformation, Guid>(In, Out);
    }

    /// <summary>
    /// Persistence service used to write the top hash to the database.
    /// </summary>
    private IBlobStorePersistence BlobStorePersistence { get; }
    /// <summary>
    /// Database transaction wrapping the persistence call.
    /// </summary>
    public IDbTransaction Transaction { get; }
    /// <summary>
    /// Store metrics holding the total payload size persisted alongside the hash.
    /// </summary>
    private StoreReport StoreReport { get; }
    /// <summary>
    /// Token allowing the database operation to be cancelled.
    /// </summary>
    public CancellationToken CancellationToken { get; }

    /// <summary>
    /// Shape definition for the stage.
    /// </summary>
    public override FlowShape<ChunkInformation, Guid> Shape { get; }

    /// <summary>
    /// Creates the graph stage logic responsible for tracking the final chunk hash.
    /// </summary>
    /// <param name="inheritedAttributes">Attributes inherited from the stage initializer.</param>
    /// <returns>Stage logic instance.</returns>
    protected override GraphStageLogic CreateLogic(Attributes inheritedAttributes) => new Logic(this, this.Shape);

    /// <summary>
    /// Runtime logic capturing the last emitted chunk and forwarding the computed top hash identifier.
    /// </summary>
    private class Logic : InAndOutGraphStageLogic
    {
        /// <summary>
        /// Back-reference to the owning stage.
        /// </summary>
        private readonly StoreTopHashStage _stage;
        /// <summary>
        /// Highest observed level before upstream completed.
        /// </summary>
        private short _topLevel;
        /// <summary>
        /// Indicates whether an initial chunk has been observed.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Hash of the topmost chunk.
        /// </summary>
        private string _hash = Constants.ZeroSizeHash;

        public Logic(StoreTopHashStage stage, Shape shape)
            : base(shape)
        {
            _stage = stage;
            this.SetHandlers(stage.In, stage.Out, this);
        }

        /// <summary>
        /// Pulls more data when downstream demand arrives.
        /// </summary>
        public override void OnPull()
        {
            if (!this.IsClosed(_stage.In))
            {
                this.Pull(_stage.In);
            }
        }

        /// <summary>
        /// Tracks the latest chunk metadata and requests another element upstream.
        /// </summary>
        public override void OnPush()
        {
            var chunk = this.Grab(_stage.In);

            if (chunk.Level > _topLevel || !_initialized)
            {
                _topLevel = chunk.Level;
                _hash = chunk.Hash;
                _initialized = true;
            }

            this.Pull(_stage.In);
        }

        /// <summary>
        /// Persists the final hash and emits its generated identifier.
        /// </summary>
        public override void OnUpstreamFinish()
        {
            var topHashId = Guid.NewGuid();

            var success = this.GetAsyncCallback(() =>
            {
                this.Push(_stage.Out, topHashId);
                this.Complete(_stage.Out);
            });

            var failure = this.GetAsyncCallback<Exception?>(exception =>
                this.FailStage(exception ?? new Exception("Unknown error")));

            _stage.BlobStorePersistence.StoreTopHashAsync(
                    topHashId,
                    _topLevel,
                    _hash,
                    _stage.StoreReport.TotalSize,
                    _stage.Transaction,
                    _stage.CancellationToken
                )
                .ContinueWith(task =>
                {
                    if (task.IsFaulted || task.IsCanceled)
                    {
                        failure(task.Exception ?? (Exception?)new TaskCanceledException(task));
                    }
                    else
                    {
                        success();
                    }
                });
        }
    }
}
