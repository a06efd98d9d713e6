/*
 * Runs one destination sync cycle as an Akka.NET finite-state machine. A Run message starts task
 * status acquisition, and its reply picks a queue of steps (fresh, resume or retry sync) that is
 * stored in the shared DestinationTaskData. Each handler then waits for its step's completion
 * message, copies the results into that data and dequeues the next state. It passes that state to
 * DestinationActorFactory and returns the State the factory gives back as the transition. Most
 * failure messages end the cycle through StopWithTiming(false), while reaching
 * ReportingRevisionResolved ends it as a success.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using Akka.Actor;
using Akka.Event;
using Akka.Hosting;
using LorriNo.Sync.Client.Actors.Destination.AcquireTaskStatus;
using LorriNo.Sync.Client.Actors.Destination.DownloadBlobs;
using LorriNo.Sync.Client.Actors.Destination.DownloadRemoteState;
using LorriNo.Sync.Client.Actors.Destination.FetchFolderStructure;
using LorriNo.Sync.Client.Actors.Destination.FetchLocalRevision;
using LorriNo.Sync.Client.Actors.Destination.HealthCheck;
using LorriNo.Sync.Client.Actors.Destination.LoadDiff;
using LorriNo.Sync.Client.Actors.Destination.ReportError;
using LorriNo.Sync.Client.Actors.Destination.SendDesktopNotification;
using LorriNo.Sync.Client.Actors.Destination.SynchronizeLocation;
using LorriNo.Sync.Client.Actors.Destination.UpdateDestinationFolder;
using LorriNo.Sync.Client.Actors.Destination.UpdateRemoteState;
using LorriNo.Sync.Client.Actors.ErrorReporting;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Actors.Destination.CleanUp;
using LorriNo.Sync.Client.Actors.Destination.RedownloadFailedBlobs;
using LorriNo.Sync.Client.Stores;

namespace LorriNo.Sync.Client.Actors.Destination;

/// <summary>
/// The FSM data object is created once and mutated in place by the handlers, so each step sees the
/// fields set by the steps before it.
/// </summary>
public sealed class DestinationTaskActor : FSM<DestinationTaskState, DestinationTaskData>, IWithTimers
{
    private readonly IActorFactory _actorFactory;
    private readonly ILoggingAdapter _log;
    /// <summary>
    /// Started at construction, so the elapsed time logged when the actor stops covers the whole
    /// lifetime, including any wait for the first Run.
    /// </summary>
    private readonly Stopwatch _syncCycleStopwatch = Stopwatch.StartNew();
    private readonly DestinationActorFactory _destinationActorFactory;
    private readonly IActorRef _errorReportingActor;
    private readonly Guid _taskId;

    public DestinationTaskActor(
        IActorFactory actorFactory,
        IActorRegistry actorRegistry,
        ISyncConfiguration configuration,
        CancellationToken cancellationToken)
    {
        _actorFactory = actorFactory;
        // Built once with this actor's Context and the FSM itself. Every step after task status
        // acquisition is started through it.
        _destinationActorFactory = new DestinationActorFactory(_actorFactory, Context, this);
        // Looked up once. It is only told anything when the cycle ends successfully in
        // StopWithTiming.
        _errorReportingActor = actorRegistry.Get<ErrorReportingActor>();
        _taskId = configuration.TaskId;
        // Every log entry from this actor carries the task id and name, so concurrent task
        // instances can be told apart.
        _log = Context.GetLogger().WithContext("TaskId", configuration.TaskId).WithContext("TaskName", configuration.Name);

        // Only configuration and cancellation token are known here. Revisions, differences,
        // results, errors and the step queue are filled in by the handlers as steps complete.
        var initialData = new DestinationTaskData
        {
            Configuration = configuration,
            CancellationToken = cancellationToken
        };

        // Start the FSM with initial state and data
        _log.Debug("Starting DestinationTask for configuration {ConfigurationId}", configuration.TaskId);
        // The FSM sits in NotStarted and does nothing until a Run message arrives.
        StartWith(DestinationTaskState.NotStarted, initialData);

        // Configure states
        When(DestinationTaskState.NotStarted, HandleNotStarted);
        // A handler returns null for any message it does not expect, and Akka.NET then passes that
        // message to the WhenUnhandled handler below.
        When(DestinationTaskState.AcquiringTaskStatus, HandleAcquiringTaskStatus);
        When(DestinationTaskState.HealthChecking, HandleHealthChecking);
        When(DestinationTaskState.FetchingFolderStructure, HandleFetchingFolderStructure);
        When(DestinationTaskState.FetchingLocalRevision, HandleFetchingLocalRevision);
        When(DestinationTaskState.DownloadingAndStoreRemoteState, HandleDownloadingAndStoreRemoteState);
        When(DestinationTaskState.LoadingDiff, HandleLoadingDiff);
        When(DestinationTaskState.DownloadingBlobs, HandleDownloadingBlobs);
        When(DestinationTaskState.UpdatingRemoteState, HandleUpdatingRemoteState);
        // Despite its name, this handler also handles the failure message of the folder update
        // step.
        When(DestinationTaskState.UpdatingDestinationFolder, HandleUpdateDestinationFolderCompleted);
        When(DestinationTaskState.ReportingErrors, HandleReportingErrors);
        When(DestinationTaskState.SendingNotification, HandleSendingNotification);
        When(DestinationTaskState.CleaningDestinationTaskJob, HandleCleaningDestinationTaskJob);
        When(DestinationTaskState.SynchronizingLocation, HandleSynchronizingLocation);
        When(DestinationTaskState.RedownloadingFailedBlobs, HandleRedownloadingFailedBlobs);
        // Any event received in this state stops the cycle as a success. This state is the last
        // entry of every queue built in this class, so each path that does not fail ends here.
        When(DestinationTaskState.ReportingRevisionResolved, _ => StopWithTiming(true));

        // Unexpected messages are only logged; the FSM stays in its current state with unchanged
        // data.
        WhenUnhandled(state =>
        {
            _log.Warning("Unhandled message {0} in state {1}", state.FsmEvent.GetType().Name, StateName);
            return Stay();
        });

        // Must run after StartWith and all When registrations, so the FSM enters NotStarted with
        // the initial data.
        Initialize();
    }

    /// <summary>
    /// Assigned by Akka.NET because the actor implements IWithTimers.
    /// </summary>
    public ITimerScheduler Timers { get; set; } = null!;

    #region State Handlers

    /// <summary>
    /// Handles starting of the synchronization run cycle by initiating the task status acquisition process
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> HandleNotStarted(Event<DestinationTaskData> state)
    {
        // Only Run starts a cycle. Any other message in NotStarted falls through to WhenUnhandled.
        if (state.FsmEvent is DestinationTaskMessages.Run && state.StateData is { } taskData)
        {
            // Created directly rather than through DestinationActorFactory, because the step queue
            // (States) is only chosen when this actor's reply arrives.
            var destinationActorRef = _actorFactory.CreateActor<AcquireTaskStatusActor>(Context, "acquire-task-status");
            destinationActorRef.Tell(new AcquireTaskStatusActorMessages.AcquireTaskStatus(taskData.Configuration));
            // Using keeps the same data object, which now still has no step queue.
            return GoTo(DestinationTaskState.AcquiringTaskStatus).Using(taskData);
        }

        return null;
    }

    /// <summary>
    /// Handles state for acquiring task status, and initialize <see cref="DestinationActorFactory"/> setup with upcoming steps as per <see cref="DestinationState"/>
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> HandleAcquiringTaskStatus(Event<DestinationTaskData> state)
    {
        // Only the DestinationState carried by the completion message decides which path the cycle
        // takes.
        if (state.FsmEvent is AcquireTaskStatusActorMessages.AcquireTaskStatusComplete
            {
                DestinationState: var destinationState
            } && state.StateData is { } taskData)
        {
            // A task that has never run is treated exactly like a fresh sync.
            if (destinationState is DestinationState.NotStarted) destinationState = DestinationState.FreshSync;

            // FreshSync fetches the local revision and downloads remote state. ResumeSync replaces
            // those two steps with LoadingDiff. RetrySync also drops DownloadingBlobs and
            // UpdatingRemoteState, going from the loaded diff straight to updating the folder. Any
            // other value throws from the handler.
            taskData.States = destinationState switch
            {
                DestinationState.FreshSync => new Queue<DestinationTaskState>(new[]
                {
                    DestinationTaskState.HealthChecking,
                    DestinationTaskState.FetchingFolderStructure,
                    DestinationTaskState.FetchingLocalRevision,
                    DestinationTaskState.DownloadingAndStoreRemoteState,
                    DestinationTaskState.DownloadingBlobs,
                    DestinationTaskState.UpdatingRemoteState,
                    DestinationTaskState.UpdatingDestinationFolder,
                    DestinationTaskState.ReportingErrors,
                    DestinationTaskState.SendingNotification,
                    DestinationTaskState.CleaningDestinationTaskJob,
                    DestinationTaskState.SynchronizingLocation,
                    DestinationTaskState.RedownloadingFailedBlobs,
                    DestinationTaskState.ReportingRevisionResolved
                }),
                DestinationState.ResumeSync => new Queue<DestinationTaskState>(new[]
                {
                    DestinationTaskState.HealthChecking,
                    DestinationTaskState.FetchingFolderStructure,
                    DestinationTaskState.LoadingDiff,
                    DestinationTaskState.DownloadingBlobs,
                    DestinationTaskState.UpdatingRemoteState,
                    DestinationTaskState.UpdatingDestinationFolder,
                    DestinationTaskState.ReportingErrors,
                    DestinationTaskState.SendingNotification,
                    DestinationTaskState.CleaningDestinationTaskJob,
                    DestinationTaskState.SynchronizingLocation,
                    DestinationTaskState.RedownloadingFailedBlobs,
                    DestinationTaskState.ReportingRevisionResolved
                }),
                DestinationState.RetrySync => new Queue<DestinationTaskState>(new[]
                {
                    DestinationTaskState.HealthChecking,
                    DestinationTaskState.FetchingFolderStructure,
                    DestinationTaskState.LoadingDiff,
                    DestinationTaskState.UpdatingDestinationFolder,
                    DestinationTaskState.ReportingErrors,
                    DestinationTaskState.SendingNotification,
                    DestinationTaskState.CleaningDestinationTaskJob,
                    DestinationTaskState.SynchronizingLocation,
                    DestinationTaskState.RedownloadingFailedBlobs,
                    DestinationTaskState.ReportingRevisionResolved
                }),
                _ => throw new ArgumentOutOfRangeException(
                    $"Unexpected destination state {destinationState} for task {taskData.Configuration.TaskId}")
            };

            // HealthChecking is the first entry in all three queues, so it always runs first.
            return _destinationActorFactory.CreateActorByState(taskData.States.Dequeue(), taskData);
        }

        // Without a status the path cannot be chosen, so the cycle ends as a failure.
        if (state.FsmEvent is AcquireTaskStatusActorMessages.AcquireTaskStatusFailed)
        {
            _log.Warning("Failed to acquire task status");
            return StopWithTiming(false);
        }

        return null;
    }

    /// <summary>
    /// Handles state for health check if destination is reachable
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> HandleHealthChecking(Event<DestinationTaskData> state)
    {
        // The next queued state after a passed health check is FetchingFolderStructure in every
        // path.
        if (state.FsmEvent is HealthCheckMessages.HealthCheckCompleted && state.StateData is { } taskData)
        {
            _log.Debug("Health check passed");
            return _destinationActorFactory.CreateActorByState(taskData.States.Dequeue(), taskData);
        }

        if (state.FsmEvent is HealthCheckMessages.HealthCheckFailed)
        {
            // A failed health check ends the cycle as a failure and notifies the parent.
            return StopWithTiming(false);
        }

        return null;
    }

    /// <summary>
    /// Handles state for fetching destination folder structure
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> HandleFetchingFolderStructure(Event<DestinationTaskData> state)
    {
        if (state.FsmEvent is FetchFolderStructureMessages.FetchFolderStructureComplete fetchComplete &&
            state.StateData is { } taskData)
        {
            _log.Debug("Folder structure fetched: {ItemCount} items", fetchComplete.FolderStructureItems.Length);
            // Kept on the shared data for the steps that follow.
            taskData.FolderStructureItems = fetchComplete.FolderStructureItems;
            return _destinationActorFactory.CreateActorByState(taskData.States.Dequeue(), taskData);
        }

        if (state.FsmEvent is FetchFolderStructureMessages.FetchFolderStructureFailed)
        {
            _log.Warning("Failed to fetch folder structure");
            return StopWithTiming(false);
        }

        return null;
    }

    /// <summary>
    /// Handles state for fetching local revision number from past sync cycles.
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> HandleFetchingLocalRevision(
        Event<DestinationTaskData> state)
    {
        if (state.FsmEvent is FetchLocalRevisionMessages.FetchLocalRevisionComplete localRevisionComplete &&
            state.StateData is { } taskData)
        {
            _log.Debug("Local revision fetched: {LocalRevision}", localRevisionComplete.LocalRevision);
            // Compared with the remote revision when the remote state arrives, to decide whether
            // the download and update steps can be skipped.
            taskData.LocalRevisionNumber = localRevisionComplete.LocalRevision;
            return _destinationActorFactory.CreateActorByState(taskData.States.Dequeue(), taskData);
        }

        if (state.FsmEvent is FetchLocalRevisionMessages.FetchLocalRevisionFailed)
        {
            _log.Warning("Failed to fetch local revision");
            return StopWithTiming(false);
        }

        return null;
    }

    /// <summary>
    /// Handles state for downloading the remote state via the API including differences and where those are stored
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> HandleDownloadingAndStoreRemoteState(Event<DestinationTaskData> state)
    {
        if (state.FsmEvent is DownloadRemoteStateMessages.DownloadRemoteStateComplete downloadRemoteStateComplete &&
            state.StateData is { } taskData)
        {
            // Stored before the revision comparison, so later steps have the remote id, revision
            // and differences even when most of them are skipped.
            taskData.RemoteDestinationId = downloadRemoteStateComplete.RemoteDestinationId;
            taskData.RemoteRevisionNumber = downloadRemoteStateComplete.RemoteRevisionNumber;
            taskData.RemoteDifferences = downloadRemoteStateComplete.RemoteDifferences;

            // When the local copy is already current, every step before CleaningDestinationTaskJob
            // is dropped. For example, local 12 and remote 12 skips from DownloadingBlobs through
            // SendingNotification, while local 11 and remote 12 keeps the full queue. Only the
            // FreshSync queue reaches this state, and it contains CleaningDestinationTaskJob, so
            // the queue is never emptied here.
            if (taskData.LocalRevisionNumber >= downloadRemoteStateComplete.RemoteRevisionNumber)
            {
                while (taskData.States.Count > 0 &&
                       taskData.States.Peek() != DestinationTaskState.CleaningDestinationTaskJob)
                    taskData.States.Dequeue();
            }

            // Either DownloadingBlobs, or CleaningDestinationTaskJob when the steps were skipped.
            return _destinationActorFactory.CreateActorByState(taskData.States.Dequeue(), taskData);
        }

        if (state.FsmEvent is DownloadRemoteStateMessages.DownloadRemoteStateFailed)
        {
            _log.Warning("Failed to download remote state");
            return StopWithTiming(false);
        }

        return null;
    }

    /// <summary>
    /// Handles state for recovering the diff from a previous sync cycle
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> HandleLoadingDiff(Event<DestinationTaskData> state)
    {
        if (state.FsmEvent is LoadDiffActorMessages.LoadDiffCompleted loadComplete &&
            state.StateData is { } taskData)
        {
            // Used in resume and retry paths in place of fetching the local revision and
            // downloading remote state. It fills the same three fields that the download step
            // would set.
            _log.Info("Diff loaded from local store: revision {RemoteRevision}, {DiffCount} differences",
                loadComplete.RemoteRevisionNumber, loadComplete.RemoteDifferences.Length);
            taskData.RemoteDestinationId = loadComplete.RemoteDestinationId;
            taskData.RemoteRevisionNumber = loadComplete.RemoteRevisionNumber;
            taskData.RemoteDifferences = loadComplete.RemoteDifferences;
            return _destinationActorFactory.CreateActorByState(taskData.States.Dequeue(), taskData);
        }

        if (state.FsmEvent is LoadDiffActorMessages.LoadDiffFailed)
        {
            _log.Warning("Failed to load diff from local store");
            return StopWithTiming(false);
        }

        return null;
    }

    /// <summary>
    /// Handles state for downloading the blobs associated with changes from the diff
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> HandleDownloadingBlobs(Event<DestinationTaskData> state)
    {
        // Nothing is copied from the completion message; the next queued step
        // (UpdatingRemoteState, or UpdatingDestinationFolder in RetrySync) runs next.
        if (state.FsmEvent is DownloadBlobsMessages.DownloadBlobsComplete &&
            state.StateData is { } taskData)
        {
            _log.Info("Blobs downloaded successfully");
            return _destinationActorFactory.CreateActorByState(taskData.States.Dequeue(), taskData);
        }

        // A blob download failure does not stop the cycle. The remaining queue, for example
        // UpdatingRemoteState through SendingNotification in a fresh sync, is replaced by a fixed
        // recovery path.
        if (state.FsmEvent is DownloadBlobsMessages.DownloadBlobsFailed)
        {
            if (state.StateData is { } failedData)
            {
                _log.Warning("Blob download failed, entering recovery path (cleanup → sync → redownload)");
                failedData.States.Clear();
                failedData.States.Enqueue(DestinationTaskState.CleaningDestinationTaskJob);
                failedData.States.Enqueue(DestinationTaskState.SynchronizingLocation);
                failedData.States.Enqueue(DestinationTaskState.RedownloadingFailedBlobs);
                failedData.States.Enqueue(DestinationTaskState.ReportingRevisionResolved);
                // Cleanup runs first, then location sync, then the redownload of failed blobs,
                // then the successful end state.
                return _destinationActorFactory.CreateActorByState(failedData.States.Dequeue(), failedData);
            }
        }

        return null;
    }

    /// <summary>
    /// Handles state for sending a call to the API with the differences and other information.
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> HandleUpdatingRemoteState(Event<DestinationTaskData> state)
    {
        if (state.FsmEvent is UpdateRemoteStateMessages.UpdateRemoteStateCompleted &&
            state.StateData is { } taskData)
        {
            _log.Debug("Remote state updated successfully");
            return _destinationActorFactory.CreateActorByState(taskData.States.Dequeue(), taskData);
        }

        // Failing to update the remote state ends the cycle as a failure.
        if (state.FsmEvent is UpdateRemoteStateMessages.UpdateRemoteStateFailed)
        {
            _log.Warning("Failed to update remote state");
            return StopWithTiming(false);
        }

        return null;
    }

    /// <summary>
    /// Handles state for updating the destination folder with the diffs from the API
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> HandleUpdateDestinationFolderCompleted(
        Event<DestinationTaskData> state)
    {
        if (state.FsmEvent is UpdateDestinationFolderActorMessages.UpdateDestinationFolderCompleted
                updateComplete &&
            state.StateData is { } taskData)
        {
            _log.Info("Destination folder updated: {ResultCount} results",
                updateComplete.UpdateDestinationFolderResults.Length);
            // Kept on the shared data so the result of the folder update is available to the steps
            // that follow.
            taskData.UpdateDestinationFolderResults = updateComplete.UpdateDestinationFolderResults;
            return _destinationActorFactory.CreateActorByState(taskData.States.Dequeue(), taskData);
        }

        if (state.FsmEvent is UpdateDestinationFolderActorMessages.UpdateDestinationFolderFailed)
        {
            _log.Warning("Failed to update destination folder");
            return StopWithTiming(false);
        }

        return null;
    }

    /// <summary>
    /// Handles state for reporting errors
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> HandleReportingErrors(Event<DestinationTaskData> state)
    {
        // Reporting errors leads to SendingNotification in every queue that contains this state.
        if (state.FsmEvent is ReportErrorActorMessages.ReportErrorComplete && state.StateData is { } taskData)
        {
            _log.Debug("Error reporting completed");
            return _destinationActorFactory.CreateActorByState(taskData.States.Dequeue(), taskData);
        }

        if (state.FsmEvent is ReportErrorActorMessages.ReportErrorFailed)
        {
            _log.Warning("Failed to report errors");
            return StopWithTiming(false);
        }

        return null;
    }

    /// <summary>
    /// Handles state for sending a notification.
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> HandleSendingNotification(Event<DestinationTaskData> state)
    {
        // After the notification, CleaningDestinationTaskJob is always the next queued state.
        if (state.FsmEvent is SendDesktopNotificationActorMessages.SendDesktopNotificationComplete &&
            state.StateData is { } taskData)
        {
            _log.Debug("Desktop notification sent");
            return _destinationActorFactory.CreateActorByState(taskData.States.Dequeue(), taskData);
        }

        if (state.FsmEvent is SendDesktopNotificationActorMessages.SendDesktopNotificationFailed)
        {
            _log.Warning("Failed to send desktop notification");
            return StopWithTiming(false);
        }

        return null;
    }

    /// <summary>
    /// Cleanup is also the step the skip path and the blob recovery path jump to first, so it runs
    /// in every path that reaches it without an earlier failure.
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> HandleCleaningDestinationTaskJob(
        Event<DestinationTaskData> state)
    {
        if (state.FsmEvent is CleanUpMessages.CleanUpComplete && state.StateData is { } taskData)
        {
            _log.Debug("Cleanup completed");
            return _destinationActorFactory.CreateActorByState(taskData.States.Dequeue(), taskData);
        }

        if (state.FsmEvent is CleanUpMessages.CleanUpFailed)
        {
            _log.Warning("Cleanup failed");
            return StopWithTiming(false);
        }

        return null;
    }

    /// <summary>
    /// Handles state for final location synchronization after blob download/update.
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> HandleSynchronizingLocation(Event<DestinationTaskData> state)
    {
        if (state.FsmEvent is SynchronizeLocationMessages.SynchronizeLocationCompleted syncCompleted &&
            state.StateData is { } taskData)
        {
            // Errors set here is the list that the redownload step's failure branch reports and
            // carries forward.
            taskData.DiffCount = syncCompleted.DiffCount;
            taskData.Errors = syncCompleted.Errors;
            return _destinationActorFactory.CreateActorByState(taskData.States.Dequeue(), taskData);
        }

        if (state.FsmEvent is SynchronizeLocationMessages.SynchronizeLocationFailed)
        {
            _log.Warning("Location synchronization failed");
            return StopWithTiming(false);
        }

        return null;
    }

    private State<DestinationTaskState, DestinationTaskData> HandleRedownloadingFailedBlobs(
        Event<DestinationTaskData> state)
    {
        // A full redownload clears the recorded errors, so the cycle ends with an empty error
        // list.
        if (state.FsmEvent is RedownloadFailedBlobsMessages.RedownloadFailedBlobsComplete && state.StateData is { } okData)
        {
            okData.Errors = ImmutableArray<Guid>.Empty;
            return _destinationActorFactory.CreateActorByState(okData.States.Dequeue(), okData);
        }

        // A partial redownload does not stop the cycle. Errors keeps the value from location sync,
        // and the next queued state (ReportingRevisionResolved) still ends the cycle as a success.
        if (state.FsmEvent is RedownloadFailedBlobsMessages.RedownloadFailedBlobsFailed &&
            state.StateData is { } elseData)
        {
            _log.Warning("Redownload of failed blobs did not fully succeed, proceeding with {ErrorCount} errors",
                elseData.Errors.Length);
            return _destinationActorFactory.CreateActorByState(elseData.States.Dequeue(), elseData);
        }

        return null;
    }

    #endregion

    /// <summary>
    /// The only exit path from a cycle. Success sends ReportTaskResolved to the error reporting
    /// actor, and failure sends RunFailed to the parent. Either way the elapsed time is logged and
    /// the actor stops, so every run needs a new actor instance.
    /// </summary>
    private State<DestinationTaskState, DestinationTaskData> StopWithTiming(bool isSuccess)
    {
        if (isSuccess)
            _errorReportingActor.Tell(new ErrorReportingMessages.ReportTaskResolved(_taskId, false));
        else
            Context.Parent.Tell(new TaskSupervisorMessages.RunFailed());

        _log.Debug("Destination sync cycle completed in {Elapsed:n0}ms (success={IsSuccess})",
            _syncCycleStopwatch.ElapsedMilliseconds, isSuccess);
        return Stop();
    }
}
