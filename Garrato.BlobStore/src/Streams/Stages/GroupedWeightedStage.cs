using Akka.Streams;
using Akka.Streams.Stage;

namespace Garrato.BlobStore.Streams.Stages;

/// <summary>
/// Groups items into arrays while respecting a maximum count and accumulated weight.
/// </summary>
/// <typeparam name="T">Type of the items.</typeparam>
public class GroupedWeightedStage<T> : GraphStage<FlowShape<T, IEnumerable<T>>>
{
    /// <summary>
    /// Input port accepting the source items.
    /// </summary>
    private Inlet<T> In { get; } = new("GroupedWeightedStage.In");

    /// <summary>
    /// Output port emitting grouped item enumerations.
    /// </summary>
    private Outlet<IEnumerable<T>> Out { get; } = new("GroupedWeightedStage.Out");

    /// <summary>
    /// Initializes a grouping stage with element and weight limits.
    /// </summary>
    /// <param name="maxCount">Maximum number of elements per group.</param>
    /// <param name="maxWeight">Maximum accumulated weight per group.</param>
    /// <param name="costFunction">Weight calculator for each element.</param>
    public GroupedWeightedStage(int maxCount, long maxWeight, Func<T, long> costFunction)
    {
        if (maxCount <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxCount),
                maxCount,
                "maxCount must be greater than zero.");
        }

        if (maxWeight <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxWeight),
                maxWeight,
                "maxWeight must be greater than zero.");
        }

        this.MaxCount = maxCount;
        this.MaxWeight = maxWeight;
        this.CostFunction = costFunction ?? throw new ArgumentNullException(nameof(costFunction));
        this.Shape = new FlowShape<T, IEnumerable<T>>(this.In, this.Out);
    }

    /// <summary>
    /// Maximum number of items allowed per group.
    /// </summary>
    private int MaxCount { get; }

    /// <summary>
    /// Maximum accumulated weight allowed per group.
    /// </summary>
    private long MaxWeight { get; }

    /// <summary>
    /// Function calculating the weight of each item.
    /// </summary>
    private Func<T, long> CostFunction { get; }

    /// <summary>
    /// Shape definition describing the input and output ports.
    /// </summary>
    public override FlowShape<T, IEnumerable<T>> Shape { get; }

    /// <summary>
    /// Creates the runtime logic managing handler registration and buffering.
    /// </summary>
    /// <param name="inheritedAttributes">Attributes applied to the stage.</param>
    /// <returns>The custom graph stage logic instance.</returns>
    protected override GraphStageLogic CreateLogic(Attributes inheritedAttributes) =>
        new Logic(this, this.Shape);

    /// <summary>
    /// Graph stage logic handling buffering and emission semantics.
    /// </summary>
    private class Logic : InAndOutGraphStageLogic
    {
        /// <summary>
        /// Back-reference to the owning stage.
        /// </summary>
        private readonly GroupedWeightedStage<T> _stage;
        /// <summary>
        /// Accumulated weight for currently buffered items.
        /// </summary>
        private long _pending;
        /// <summary>
        /// Upstream buffer waiting to be flushed.
        /// </summary>
        private List<T> _buffer = new();

        /// <summary>
        /// Wires handlers to the stage ports and caches the stage instance.
        /// </summary>
        /// <param name="stage">Parent stage definition.</param>
        /// <param name="shape">Shape exposed by the stage.</param>
        public Logic(GroupedWeightedStage<T> stage, Shape shape)
            : base(shape)
        {
            _stage = stage;
            this.SetHandlers(stage.In, stage.Out, this);
        }

        /// <summary>
        /// Requests more data when downstream pulls and upstream is still open.
        /// </summary>
        public override void OnPull()
        {
            // Pulling a closed inlet is not allowed. Buffered content is emitted from
            // OnUpstreamFinish instead.
            if (!this.IsClosed(_stage.In))
            {
                this.Pull(_stage.In);
            }
        }

        /// <summary>
        /// Buffers incoming elements, enforcing count and weight limits.
        /// </summary>
        public override void OnPush()
        {
            var item = this.Grab(_stage.In);
            var weight = _stage.CostFunction(item);

            // Adding this item would exceed MaxWeight, so the current group is sent and the item
            // starts the next one. For example, with MaxWeight 100, weights 60 then 50 emit [60]
            // and keep [50]. The check needs a non-empty buffer, so a single item heavier than
            // MaxWeight still forms a group of its own.
            if (_buffer.Count > 0 && _pending + weight > _stage.MaxWeight)
            {
                // A fresh list replaces the pushed one, so the group handed downstream is never
                // changed afterwards.
                var flush = _buffer;
                _buffer = new List<T> { item };
                _pending = weight;
                this.Push(_stage.Out, flush);
                // There is no Pull here. The next element is requested when downstream pulls
                // again.
                return;
            }

            _buffer.Add(item);
            _pending += weight;

            // A group closes once it holds MaxCount items or its weight reaches MaxWeight or more.
            if (_buffer.Count >= _stage.MaxCount || _pending >= _stage.MaxWeight)
            {
                var flush = _buffer;
                _buffer = new List<T>();
                _pending = 0;
                this.Push(_stage.Out, flush);
            }
            else
            {
                // Nothing was pushed, so downstream demand is still open and more input is
                // requested directly.
                this.Pull(_stage.In);
            }
        }

        /// <summary>
        /// Flushes any residual buffered content before completing the stage.
        /// </summary>
        public override void OnUpstreamFinish()
        {
            if (_buffer.Count > 0)
            {
                var flush = _buffer;
                _buffer = new List<T>();
                _pending = 0;
                // Emit is used rather than Push because downstream may not have pulled yet. Emit
                // waits for demand and then completes the stage.
                this.Emit(_stage.Out, flush, this.CompleteStage);
            }
            else
            {
                this.CompleteStage();
            }
        }
    }
}
