using Akka.Actor;
using Akka.Hosting;
using Akka.Event;
using LorriNo.Sync.BlobTransferStatus.Services;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Options;
using LorriNo.Sync.Client.Stores;
using Microsoft.Extensions.Options;

namespace LorriNo.Sync.Client.Actors.Source;

/// <summary>
/// Actor responsible for supervising source synchronization tasks.
/// Delegates configuration management to base class and implements source-specific task startup.
/// </summary>
public sealed class SourceTaskSupervisorActor : TaskSupervisorActor
{
    private readonly IActorFactory _actorFactory;
    private readonly IBlobTransferStateStore _blobTransferStateStore;
    private readonly ISyncStateService _syncStateService;
    private readonly IStateStore _stateStore;
    private readonly ILoggingAdapter _log;

    /// <summary>
    /// Initializes a new instance of the SourceTaskSupervisorActor class.
    /// </summary>
    /// <param name="actorRegistry">Registry for named actors</param>
    /// <param name="canAlterConfigurationList">Store for loading configurations</param>
    /// <param name="actorFactory">Factory for creating child actors</param>
    /// <param name="blobTransferStateStore">State store for blob transfer tracking</param>
    /// <param name="syncStateService">Service for managing upload revision state</param>
    /// <param name="applicationOptions">Application configuration options</param>
    /// <param name="listener">Service for listening for configuration deletions</param>
    /// <param name="stateStore">State store used to discard stale TransferDiff state on config delete</param>
    public SourceTaskSupervisorActor(
        IActorRegistry actorRegistry,
        ICanAlterConfigurationList canAlterConfigurationList,
        IActorFactory actorFactory,
        IBlobTransferStateStore blobTransferStateStore,
        ISyncStateService syncStateService,
        IOptions<ApplicationOptions> applicationOptions,
        ConfigurationDeletedListener listener,
        IStateStore stateStore) : base(actorRegistry, canAlterConfigurationList, applicationOptions, listener)
    {
        _actorFactory = actorFactory;
        _blobTransferStateStore = blobTransferStateStore;
        _syncStateService = syncStateService;
        _stateStore = stateStore;
        _log = Logging.GetLogger(Context);
    }

    /// <summary>
    /// Called when a task is enqueued. Prioritizes tasks with pending blob transfers.
    /// </summary>
    /// <param name="taskId">The ID of the enqueued task</param>
    protected override void OnTaskEnqueued(Guid taskId)
    {
        // Only tasks with unfinished blob transfers move forward; all others keep their enqueue
        // order.
        if (_blobTransferStateStore.IsTransferringBlobs(taskId))
        {
            _log.Info("Task {TaskId} has pending blob transfers, prioritizing in queue", taskId);
            PrioritizeTask(taskId);
        }
    }

    /// <summary>
    /// Called before a task is removed from the queue. Handles cleanup of source-specific state.
    /// </summary>
    /// <param name="taskId">The ID of the task being removed</param>
    protected override async Task OnTaskRemoved(Guid taskId)
    {
        _log.Info("Removing configuration for source task: {TaskId}", taskId);

        // Cleared before the task leaves the queue, so a later job with the same id is not
        // prioritized or resumed from stale transfer state.
        await _blobTransferStateStore.DeleteBlobTransferJob(taskId);
        await _syncStateService.DeleteUploadRevisionInProgress(taskId);

        // Discard any saved-but-not-sent TransferDiff.
        try
        {
            // A failure here is logged and swallowed, so removal of the task still completes; the
            // two deletes above are not guarded and their exceptions propagate out of the hook.
            await _stateStore.DiscardTransferDiff(taskId);
        }
        catch (Exception e)
        {
            _log.Warning("Failed to discard TransferDiff for task {TaskId}: {Error}",
                taskId, e.Message);
        }
    }

    /// <inheritdoc />
    protected override IActorRef StartTask(TaskConfiguration config, CancellationToken cancellationToken)
    {
        var taskActor = _actorFactory.CreateActor<SourceTaskActor>(
            context: Context,
            args: [config.Configuration, cancellationToken],
            name: ActorNames.Source.TaskInstance(config.TaskId),
            wrapProps: props => props.WithSupervisorStrategy(Akka.Actor.SupervisorStrategy.StoppingStrategy));

        // Watching lets this supervisor receive Terminated when the child stops, which the
        // stopping strategy makes the outcome of any child failure.
        Context.Watch(taskActor);
        // Run is sent only after the watch is set, so a child that stops quickly still produces a
        // Terminated message here.
        taskActor.Tell(new SourceTaskMessages.Run());
        return taskActor;
    }
}
