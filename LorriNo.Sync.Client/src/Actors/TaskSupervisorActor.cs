using Akka.Actor;
using Akka.Event;
using Akka.Hosting;
using LorriNo.Sync.BlobTransferStatus.Services;
using LorriNo.Sync.Client.Actors.CarrierDetection;
using static LorriNo.Sync.Client.Actors.CarrierDetection.CarrierDetectionMessages;
using LorriNo.Sync.Client.Actors.ErrorReporting;
using static LorriNo.Sync.Client.Actors.ErrorReporting.ErrorReportingMessages;
using LorriNo.Sync.Client.Actors.StateManagement;
using static LorriNo.Sync.Client.Actors.StateManagement.StateManagerMessages;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Options;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Rest.v2;
using Microsoft.Extensions.Options;

namespace LorriNo.Sync.Client.Actors;

/// <summary>
/// Schedules sync tasks for each configuration, keeping at most _maxRunningTasks child actors
/// alive. Only the actor's own thread touches the dictionaries and queue, so no locking is needed.
/// </summary>
public abstract class TaskSupervisorActor
    : ReceiveActor
{
    private readonly ILoggingAdapter _log = Context.GetLogger();
    private const int _maxRunningTasks = 10;
    /// <summary>
    /// Every known task, running, queued, waiting or paused, keyed by TaskId.
    /// </summary>
    private readonly Dictionary<Guid, TaskConfiguration> _configurations = new();
    /// <summary>
    /// Keyed by actor ref so Terminated and RunFailed, which only carry the sender, can find their
    /// entry; lookup by TaskId is a linear scan.
    /// </summary>
    private readonly Dictionary<IActorRef, RunningTaskInfo> _runningActors = new();
    /// <summary>
    /// A TaskId should appear at most once; callers check Contains or Remove before adding.
    /// </summary>
    private readonly LinkedList<Guid> _readyQueue = new();
    private readonly ICanAlterConfigurationList _canAlterConfigurationList;
    private readonly ConfigurationDeletedListener _listener;
    private readonly IActorRef _errorReportingActor;
    /// <summary>
    /// Looked up at first use: carrier detection is created after the supervisors.
    /// </summary>
    private readonly Lazy<IActorRef> _carrierDetectionActor;
    private readonly TimeSpan _timeBetweenRuns;
    private readonly IActorRef _stateManagerActor;

    public TaskSupervisorActor(
        IActorRegistry actorRegistry,
        ICanAlterConfigurationList canAlterConfigurationList,
        IOptions<ApplicationOptions> applicationOptions,
        ConfigurationDeletedListener listener)
    {
        _canAlterConfigurationList = canAlterConfigurationList;
        _listener = listener;
        _errorReportingActor = actorRegistry.Get<ErrorReportingActor>();
        _carrierDetectionActor = new Lazy<IActorRef>(() => actorRegistry.Get<CarrierDetectionActor>());
        _timeBetweenRuns = TimeSpan.FromSeconds(applicationOptions.Value.FileScannerWaitTime);
        _stateManagerActor = actorRegistry.Get<StateManagerActor>();

        ReceiveAsync<TaskSupervisorMessages.AddConfiguration>(HandleAddConfiguration);
        ReceiveAsync<TaskSupervisorMessages.ReplaceConfiguration>(HandleReplaceConfiguration);
        ReceiveAsync<TaskSupervisorMessages.RemoveConfiguration>(HandleRemoveConfiguration);
        Receive<TaskSupervisorMessages.GetConfiguration>(HandleGetConfiguration);
        Receive<TaskSupervisorMessages.GetConfigurations>(HandleGetConfigurations);
        Receive<TaskSupervisorMessages.PauseConfiguration>(HandlePauseConfiguration);
        Receive<TaskSupervisorMessages.ResumeConfiguration>(HandleResumeConfiguration);
        Receive<TaskReady>(HandleTaskReady);
        Receive<TaskSupervisorMessages.RunFailed>(_ => HandleRunFailed());
        Receive<Terminated>(HandleTerminated);
    }

    /// <summary>
    /// Subclasses create the child that performs one run; the supervisor watches for its
    /// termination to reschedule. The token is cancelled when the task is paused, replaced or
    /// removed.
    /// </summary>
    protected abstract IActorRef StartTask(TaskConfiguration config, CancellationToken cancellationToken);

    /// <summary>
    /// Override in subclasses to react when a task is added to the ready queue.
    /// Use this to immediately check for changes rather than waiting for the next scheduled scan.
    /// </summary>
    protected virtual void OnTaskEnqueued(Guid taskId) { }

    /// <summary>
    /// Returns the time to wait between runs for the given task configuration.
    /// Override in subclasses to use per-task values.
    /// </summary>
    protected virtual TimeSpan GetTimeBetweenRuns(TaskConfiguration config) => _timeBetweenRuns;

    /// <summary>
    /// Moves the task to the front even if it was already queued, then starts it immediately when a
    /// slot is free.
    /// </summary>
    protected void PrioritizeTask(Guid taskId)
    {
        _readyQueue.Remove(taskId);
        _readyQueue.AddFirst(taskId);
        TryStartFromQueue();
    }

    /// <summary>
    /// Requests a run for the given task. If the task is currently running, marks it for
    /// immediate re-run after completion (even if the last attempt failed). If the task is not
    /// running, prioritizes it at the front of the ready queue.
    /// </summary>
    protected void RequestRun(Guid taskId)
    {
        // Unknown or paused tasks are ignored so an external trigger cannot restart a task the
        // user paused.
        if (!_configurations.TryGetValue(taskId, out var config) || config.Status is RunStatus.Paused)
            return;

        var running = FindRunning(taskId);
        if (running is not null)
        {
            // The flag is read in HandleTerminated, which puts the task at the front instead of
            // waiting out its interval.
            running.RunRequested = true;
            return;
        }

        PrioritizeTask(taskId);
    }

    private void RemoveFromReadyQueue(Guid taskId)
    {
        _readyQueue.Remove(taskId);
    }

    private void HandleGetConfiguration(TaskSupervisorMessages.GetConfiguration message)
    {
        _configurations.TryGetValue(message.TaskId, out var config);
        // Replies null for an unknown TaskId rather than failing the Ask.
        Sender.Tell(config?.Configuration);
    }

    private void HandleGetConfigurations(TaskSupervisorMessages.GetConfigurations obj)
    {
        Sender.Tell(_configurations.Values.Select(c => c.Configuration));
    }

    private void HandleTaskReady(TaskReady message)
    {
        if (!_configurations.TryGetValue(message.TaskId, out var config))
            return;

        if (config.Status is RunStatus.Paused)
            return;

        // Clear the cancellable reference since the timer has fired
        config.ScheduledWakeup = null;

        // The task may already be queued by a resume or RequestRun; adding it again would start it
        // twice.
        if (_readyQueue.Contains(message.TaskId))
            return;

        _readyQueue.AddLast(message.TaskId);
        TryStartFromQueue();

        // Called after TryStartFromQueue, so the task may already be running when the hook fires.
        OnTaskEnqueued(message.TaskId);
    }

    private async Task HandleAddConfiguration(TaskSupervisorMessages.AddConfiguration message)
    {
        // Allow re-adding a disabled+paused task when it becomes enabled
        var isReEnabling = false;
        // Duplicate adds are ignored, except when a paused disabled task is now sent enabled.
        if (_configurations.TryGetValue(message.Configuration.TaskId, out var existing))
        {
            if (existing.Status is RunStatus.Paused && existing.Configuration.Disabled
                                                    && !message.Configuration.Disabled)
            {
                isReEnabling = true;
            }
            else
            {
                return;
            }
        }

        // Disabled tasks are stored but never queued, and not registered with
        // _canAlterConfigurationList.
        if (message.Configuration.Disabled)
        {
            _log.Info("Adding disabled configuration as paused for task: {TaskId}", message.Configuration.TaskId);
            var disabledConfig = new TaskConfiguration
            {
                TaskId = message.Configuration.TaskId,
                Configuration = message.Configuration,
                Status = RunStatus.Paused
            };
            // Adds without removing first: in the re-enabling path the message is enabled, so this
            // branch is only reached for new TaskIds.
            _configurations.Add(disabledConfig.TaskId, disabledConfig);
            _errorReportingActor.Tell(new ReportTaskResolved(
                message.Configuration.TaskId,
                message.Configuration.IsSource));
            return;
        }

        // An invalid location leaves any existing re-enabling entry in place as paused and
        // disabled.
        if (!message.Configuration.Location.IsValidLocation(out var forbiddenPath))
        {
            _log.Error(
                "Location does not conform to the expected rules for {TaskId}; Location is invalid; Location: {Location}, Forbidden Path: {ForbiddenPath}",
                message.Configuration.TaskId, message.Configuration.Location, forbiddenPath);
            _errorReportingActor.Tell(new ReportTaskError(message.Configuration.TaskId, message.Configuration.IsSource,
                TaskErrorCode.InvalidTaskConfiguration, ErrorType.ConfigError,
                $"Location {message.Configuration.Location} is inside forbidden path {forbiddenPath}.", null));
            return;
        }

        if (isReEnabling)
        {
            _log.Info("Re-enabling previously disabled task: {TaskId}", message.Configuration.TaskId);
            // Removed only after validation passes so Add below does not throw on a duplicate key.
            _configurations.Remove(message.Configuration.TaskId);
        }

        // Check carrier detection rules before starting the task
        var canRun = true;
        // Failure or a 5-second timeout of the carrier check is treated as allowed, so the task
        // still starts.
        try
        {
            var evaluationResult = await _carrierDetectionActor.Value.Ask<EvaluateTaskResult>(
                new EvaluateTask(message.Configuration),
                TimeSpan.FromSeconds(5));
            canRun = evaluationResult.CanRun;
        }
        catch (Exception ex)
        {
            _log.Warning(
                "Carrier detection evaluation failed for task {TaskId}, allowing task to start: {Error}",
                message.Configuration.TaskId, ex.Message);
        }

        var taskType = message.Configuration.IsSource ? "source" : "destination";
        _log.Info("Scheduling {taskType} task: {Name} ({TaskId}) Folder '{Location}'",
            taskType, message.Configuration.Name, message.Configuration.TaskId, message.Configuration.Location);

        // Built after the await; other messages are not processed meanwhile because ReceiveAsync
        // suspends the mailbox until this handler completes.
        var config = new TaskConfiguration
        {
            TaskId = message.Configuration.TaskId,
            Configuration = message.Configuration,
            Status = canRun ? RunStatus.Running : RunStatus.Paused
        };

        _configurations.Add(config.TaskId, config);

        _errorReportingActor.Tell(new ReportTaskResolved(
            message.Configuration.TaskId,
            message.Configuration.IsSource));

        // A blocked task stays Paused until a ResumeConfiguration arrives; no retry of the carrier
        // check is scheduled here.
        if (canRun)
        {
            _readyQueue.AddLast(config.TaskId);
            TryStartFromQueue();

            OnTaskEnqueued(config.TaskId);
        }
        else
        {
            _log.Info("Task {TaskId} blocked by carrier detection rules at startup, starting as paused",
                config.TaskId);
        }

        _canAlterConfigurationList.AddConfiguration(config.Configuration);

        Context.System.EventStream.Publish(
            new ConfigurationEvents.ConfigurationAdded(config));
    }


    private async Task HandleReplaceConfiguration(TaskSupervisorMessages.ReplaceConfiguration message)
    {
        var taskId = message.Configuration.TaskId;

        // Means the task is known, not that its actor is running.
        var wasRunning = _configurations.ContainsKey(taskId);

        // Fully stop the running actor and clean up all state before processing
        // the new configuration — otherwise a still-running actor may hold references
        // to old delegates, or a stale wakeup entry may start a cloned configuration
        // alongside the real replacement processed afterward.
        if (wasRunning)
            CleanupTask(taskId);

        // A disabled replacement of an unknown task is dropped entirely, not stored as paused.
        if (message.Configuration.Disabled)
        {
            if (wasRunning)
            {
                var disabledConfig = new TaskConfiguration
                {
                    TaskId = taskId,
                    Configuration = message.Configuration,
                    Status = RunStatus.Paused
                };
                _configurations.Add(taskId, disabledConfig);

                _listener.ConfigurationDeleted(taskId);

                _canAlterConfigurationList.RemoveConfiguration(taskId);

                Context.System.EventStream.Publish(
                    new ConfigurationEvents.ConfigurationRemoved(taskId));
            }

            return;
        }

        // CleanupTask already removed the old entry, so the add path treats this as a new task and
        // re-runs validation and carrier checks.
        await HandleAddConfiguration(new TaskSupervisorMessages.AddConfiguration(message.Configuration));
    }

    protected virtual Task OnTaskRemoved(Guid taskId) => Task.CompletedTask;

    private async Task HandleRemoveConfiguration(TaskSupervisorMessages.RemoveConfiguration message)
    {
        // Removing an unknown task does nothing and publishes no event.
        if (!_configurations.ContainsKey(message.TaskId))
            return;

        CleanupTask(message.TaskId);

        _canAlterConfigurationList.RemoveConfiguration(message.TaskId);

        // Waits up to 30 minutes; the mailbox is suspended for the whole wait, so other supervisor
        // messages queue behind it.
        try
        {
            // Wait for DeleteAllStates to physically cascade-delete states before publishing ConfigurationRemoved.
            // This guarantees the destination worker never reads the file from the blob store after the source
            // task has been deleted. If StateManagerActor is suspended (no cloud states), the ask times out safely —
            // there are no cloud states to wait for. Long timeout covers large tasks with many blob deletions.
            await _stateManagerActor.Ask<DeleteAllStatesCompleted>(
                new DeleteAllStates(message.TaskId), TimeSpan.FromMinutes(30));
        }
        catch (Exception ex)
        {
            _log.Warning(
                "State deletion for task {TaskId} did not complete within timeout, StateManagerActor will retry in the background: {Error}",
                message.TaskId, ex.Message);
        }

        Context.System.EventStream.Publish(
            new ConfigurationEvents.ConfigurationRemoved(message.TaskId));
        _listener.ConfigurationDeleted(message.TaskId);

        // Subclass hook runs last, after listeners and subscribers have been told of the removal.
        await OnTaskRemoved(message.TaskId);
    }

    /// <summary>
    /// Fully stops a running task actor and cleans up all internal bookkeeping:
    /// cancellable wakeup, running actor, ready queue entry, and configuration.
    /// Must be called before replacing a configuration to prevent the stale
    /// wakeup from firing and starting a clone with old delegates.
    /// </summary>
    private void CleanupTask(Guid taskId)
    {
        if (_configurations.TryGetValue(taskId, out var config))
            config.ScheduledWakeup?.Cancel();
        StopRunningActor(taskId);
        RemoveFromReadyQueue(taskId);
        _configurations.Remove(taskId);
    }

    private RunningTaskInfo? FindRunning(Guid taskId) =>
        _runningActors.Values.FirstOrDefault(r => r.TaskId == taskId);

    private void StopRunningActor(Guid taskId)
    {
        var running = FindRunning(taskId);
        if (running is null)
            return;

        // Cancel, then dispose; the entry is removed here so the later Terminated finds nothing,
        // which is why Unwatch is also called.
        running.Cts.Cancel();
        running.Cts.Dispose();

        Context.Unwatch(running.ActorRef);
        Context.Stop(running.ActorRef);
        _runningActors.Remove(running.ActorRef);
    }

    private void HandleResumeConfiguration(TaskSupervisorMessages.ResumeConfiguration message)
    {
        if (!_configurations.TryGetValue(message.TaskId, out var config))
            return;

        // Disabled tasks cannot be resumed; they must be re-added enabled.
        if (config.Configuration.Disabled)
            return;

        // Resuming a task that is already running only queues another run; TryStartFromQueue skips
        // it while its actor is alive.
        config.Status = RunStatus.Running;

        if (!_readyQueue.Contains(config.TaskId))
        {
            _readyQueue.AddLast(config.TaskId);
        }

        TryStartFromQueue();

        OnTaskEnqueued(config.TaskId);
    }

    private void HandlePauseConfiguration(TaskSupervisorMessages.PauseConfiguration message)
    {
        if (!_configurations.TryGetValue(message.TaskId, out var config))
            return;

        config.Status = RunStatus.Paused;
        // The task stays in _configurations, so it can be resumed later.
        StopRunningActor(message.TaskId);
        RemoveFromReadyQueue(message.TaskId);
    }

    private void HandleRunFailed()
    {
        // Only marks the run; the retry is decided when the actor terminates.
        if (_runningActors.TryGetValue(Sender, out var running))
            running.Failed = true;
    }

    private void HandleTerminated(Terminated terminated)
    {
        if (!_runningActors.TryGetValue(terminated.ActorRef, out var running))
            return;

        running.Cts.Dispose();
        // Entry removed first so the freed slot counts in TryStartFromQueue below.
        _runningActors.Remove(terminated.ActorRef);

        // Re-queue if configuration still exists and not paused by user
        if (_configurations.TryGetValue(running.TaskId, out var config) && config.Status is not RunStatus.Paused)
        {
            if (running.RunRequested)
            {
                // An external trigger requested a run while this task was running
                _readyQueue.Remove(config.TaskId);
                _readyQueue.AddFirst(config.TaskId);
            }
            else
            {
                // On failure, retry after FileScannerWaitTime instead of the configured interval
                var delay = running.Failed ? _timeBetweenRuns : GetTimeBetweenRuns(config);

                ScheduleTaskReady(config, delay);
            }
        }

        // Always called, since a slot has been freed even if this task is not rescheduled.
        TryStartFromQueue();
    }

    private void ScheduleTaskReady(TaskConfiguration config, TimeSpan delay)
    {
        // The handle is kept so pause, replace, remove or an early start can cancel the pending
        // wakeup.
        config.ScheduledWakeup = Context.System.Scheduler.ScheduleTellOnceCancelable(delay, Self, new TaskReady(config.TaskId), Self);
    }

    private void TryStartFromQueue()
    {
        while (_runningActors.Count < _maxRunningTasks && _readyQueue.Count > 0)
        {
            var taskId = _readyQueue.First!.Value;
            _readyQueue.RemoveFirst();

            // Entries for removed tasks, or tasks whose actor is still running, are dropped from
            // the queue without starting.
            if (_configurations.TryGetValue(taskId, out var config) && FindRunning(taskId) is null)
            {
                // Cancel any pending wakeup for this config since we're starting now
                config.ScheduledWakeup?.Cancel();
                config.ScheduledWakeup = null;

                var cts = new CancellationTokenSource();
                var actorRef = StartTask(config, cts.Token);
                // Stored per actor ref; if StartTask returned the same ref twice, Add would throw.
                _runningActors.Add(actorRef, new RunningTaskInfo(config.TaskId, actorRef, cts));
            }
        }
    }

    private sealed record TaskReady(Guid TaskId);

    /// <summary>
    /// Mutable flags on a record; only the supervisor's thread sets them, between start and
    /// termination.
    /// </summary>
    private sealed record RunningTaskInfo(Guid TaskId, IActorRef ActorRef, CancellationTokenSource Cts)
    {
        public bool RunRequested { get; set; }
        public bool Failed { get; set; }
    };
}
