/*
 * Supervises destination sync tasks by building on TaskSupervisorActor. It starts one
 * DestinationTaskActor per task configuration and spaces runs by that configuration's poll
 * interval. An update-available signal requests a run immediately instead of waiting for the next
 * poll.
 */
using Akka.Actor;
using Akka.Event;
using Akka.Hosting;
using LorriNo.Sync.BlobTransferStatus.Services;
using LorriNo.Sync.Client.Options;
using LorriNo.Sync.Client.Stores;
using Microsoft.Extensions.Options;

namespace LorriNo.Sync.Client.Actors.Destination;

public sealed class DestinationTaskSupervisorActor : TaskSupervisorActor
{
    private readonly IActorFactory _actorFactory;
    private readonly ILoggingAdapter _log = Logging.GetLogger(Context);

    public DestinationTaskSupervisorActor(
        IActorFactory actorFactory,
        ICanAlterConfigurationList canAlterConfigurationList,
        IActorRegistry actorRegistry,
        IOptions<ApplicationOptions> applicationOptions,
        ConfigurationDeletedListener listener)
        : base(actorRegistry, canAlterConfigurationList, applicationOptions, listener)
    {
        _actorFactory = actorFactory;

        // Handle update available signal for immediate synchronization check
        Receive<DestinationTaskSupervisorMessages.SignalUpdateAvailable>(message =>
        {
            // Immediately trigger a run for the task
            RequestRun(message.TaskId);
        });
    }

    /// <summary>
    /// Removing a destination task only logs here; no extra cleanup is done.
    /// </summary>
    protected override Task OnTaskRemoved(Guid taskId)
    {
        _log.Info("Removing configuration for destination task: {TaskId}", taskId);

        return Task.CompletedTask;
    }

    protected override TimeSpan GetTimeBetweenRuns(TaskConfiguration config)
        => config.Configuration.PollInterval;

    /// <summary>
    /// Each run gets a new task actor, since a DestinationTaskActor stops after a single cycle. The
    /// StoppingStrategy in its Props makes any failing child step actor stop instead of restart.
    /// Watching it means this supervisor is told when the task actor terminates.
    /// </summary>
    protected override IActorRef StartTask(TaskConfiguration config, CancellationToken cancellationToken)
    {
        var newActor = _actorFactory.CreateActor<DestinationTaskActor>(
            Context,
            new object[] { config.Configuration, cancellationToken },
            name: ActorNames.Destination.TaskInstance(config.TaskId),
            wrapProps: props => props.WithSupervisorStrategy(Akka.Actor.SupervisorStrategy.StoppingStrategy));
        Context.Watch(newActor);
        var runMessage = new DestinationTaskMessages.Run();
        // Run must be sent, because the task actor stays in NotStarted until it arrives.
        newActor.Tell(runMessage);
        return newActor;
    }
}
