/*
 * A state machine that drives the upload of a task's changed files and reports the final outcome
 * to its parent. It first creates a blob transfer job through one child actor, then waits for the
 * job to finish through another. From NotStarted, TransferFiles begins with job creation, while
 * ContinueTransferFiles skips straight to waiting on an existing job. Job-creation failures are
 * retried on a one-minute timer by re-sending TransferFiles to this actor. A failed transfer is
 * reported immediately. Every terminal case sends TransferFilesCompleted or TransferFilesFailed to
 * the parent and then stops the actor.
 */
using System.Diagnostics;
using System.Collections.Immutable;
using Akka.Actor;
using Akka.Event;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;

namespace LorriNo.Sync.Client.Actors.Source.TransferFiles;

/// <summary>
/// Mutable data carried through the states. The same instance is updated in place and handed back
/// with Using.
/// </summary>
public sealed class TransferFilesData
{
    public ISyncConfiguration Configuration { get; set; }
    public CancellationToken CancellationToken { get; set; }
    public ImmutableArray<IStateDiff> Differences { get; set; }
    public long Revision { get; set; }
    /// <summary>
    /// Number of failed job-creation attempts so far; it stays 0 until the first failure.
    /// </summary>
    public int RetryCount { get; set; }
}

public class TransferFilesActor : FSM<TransferFilesState, TransferFilesData>, IWithTimers
{
    /// <summary>
    /// Job creation runs at most six times: the first try plus five retries. On the sixth failure
    /// currentRetry becomes 6, which exceeds 5, and the actor gives up.
    /// </summary>
    private const int _maxRetries = 5;
    private readonly IActorFactory _actorFactory;
    private readonly ILoggingAdapter _log = Logging.GetLogger(Context);
    private readonly Stopwatch _transferStopwatch = new();

    public TransferFilesActor(
        IActorFactory actorFactory,
        ISyncConfiguration configuration,
        CancellationToken cancellationToken)
    {
        _actorFactory = actorFactory;
        _log = _log
            .WithContext("ConfigurationName", configuration.Name)
            .WithContext("ConfigurationId", configuration.TaskId);
        var initialData = new TransferFilesData
        {
            Configuration = configuration,
            CancellationToken = cancellationToken
        };

        StartWith(TransferFilesState.NotStarted, initialData);

        // The `is { } data` guards only reject null data. HandleTransferFiles reads StateData
        // itself.
        When(TransferFilesState.NotStarted, state =>
            state.FsmEvent switch
            {
                TransferFilesMessages.TransferFiles command when state.StateData is { } data => HandleTransferFiles(
                    command.Differences, command.Revision),
                TransferFilesMessages.ContinueTransferFiles when state.StateData is { } data => HandleContinueTransfer(data),
                _ => null
            });

        When(TransferFilesState.CreatingJob, state =>
            state.FsmEvent switch
            {
                CreateBlobTransferJobMessage.BlobTransferJobCreated when state.StateData is { } data => HandleBlobTransferJobCreated(data),
                CreateBlobTransferJobMessage.BlobTransferJobFailed command when state.StateData is { } data => RetryTransferFilesDelayed(command.Error, data),
                _ => null
            });

        When(TransferFilesState.TransmittingFiles, state =>
            state.FsmEvent switch
            {
                WaitForTransferJobCompleteMessages.TransferJobComplete command => FinishTransfer(command),
                WaitForTransferJobCompleteMessages.TransferJobFailed command => HandleTransferJobFailed(command),
                _ => null
            });

        // Messages that do not fit the current state, such as a late reply, are logged and ignored
        // instead of failing the actor.
        WhenUnhandled(state =>
        {
            _log.Warning("Unhandled message {0} in state {1}", state.FsmEvent.GetType().Name, StateName);
            return Stay();
        });

        Initialize();
    }

    private State<TransferFilesState, TransferFilesData> HandleTransferFiles(ImmutableArray<IStateDiff> differences, long revision)
    {
        if (StateData is not { } data) return null;

        _log.Info("Starting transfer of files for task {TaskId}", data.Configuration.TaskId);
        // The stopwatch is restarted on every TransferFiles, including timer retries, so the
        // logged elapsed times cover only the latest attempt.
        _transferStopwatch.Restart();
        // StateData is the same object as data here, so this keeps the stored count. It is 0 on
        // the first start, and a timer-driven retry keeps the incremented value.
        data.RetryCount = StateData?.RetryCount ?? 0;
        data.Differences = differences;
        data.Revision = revision;

        // A fresh child is created for each attempt. It stops itself after replying, and its reply
        // arrives as the next event in CreatingJob.
        var job =
            _actorFactory.CreateActor<CreateBlobTransferJobActor>(Context, "create-blob-transfer-job");
        job.Tell(new CreateBlobTransferJobMessage.CreateBlobTransferJob(data.Configuration, revision, differences));

        return GoTo(TransferFilesState.CreatingJob)
            .Using(data);
    }

    private State<TransferFilesState, TransferFilesData> HandleContinueTransfer(TransferFilesData data)
    {
        _log.Info("Continuing transfer of files for task {TaskId}", data.Configuration.TaskId);
        // This uses Start rather than Restart, so time already on the stopwatch carries on. For a
        // fresh actor, timing begins from zero.
        _transferStopwatch.Start();

        // The shared cancellation token goes to the child as a constructor argument, and Owner is
        // set to Self so the child's result comes back here.
        var waitActor = _actorFactory.CreateActor<WaitForTransferJobCompleteActor>(Context,
            new object[] { data.CancellationToken }, "wait-for-transfer-job-complete");
        waitActor.Tell(new WaitForTransferJobCompleteMessages.WaitForTransferJobComplete(data.Configuration, Self));

        // The data is left as it was, since nothing was changed on this path.
        return GoTo(TransferFilesState.TransmittingFiles);
    }

    private State<TransferFilesState, TransferFilesData> HandleBlobTransferJobCreated(TransferFilesData data)
    {
        var waitActor = _actorFactory.CreateActor<WaitForTransferJobCompleteActor>(Context,
            new object[] { data.CancellationToken }, "wait-for-transfer-job-complete");
        waitActor.Tell(new WaitForTransferJobCompleteMessages.WaitForTransferJobComplete(data.Configuration, Self));

        return GoTo(TransferFilesState.TransmittingFiles).Using(data);
    }

    private State<TransferFilesState, TransferFilesData> RetryTransferFilesDelayed(string error, TransferFilesData data)
    {
        // Worked example: after four earlier failures RetryCount is 4, so currentRetry is 5. That
        // is not above 5, so one more retry is scheduled.
        var currentRetry = data.RetryCount + 1;

        if (currentRetry > _maxRetries)
        {
            _transferStopwatch.Stop();
            _log.Error(
                "Failed to create blob transfer job for task {TaskId} after {RetryCount} retries in {Elapsed:n0}ms. Giving up.",
                data.Configuration.TaskId, currentRetry, _transferStopwatch.ElapsedMilliseconds);
            Context.Parent.Tell(new TransferFilesMessages.TransferFilesFailed(
                $"Failed to create blob transfer job after {currentRetry} retries: {error}"));
            // Stopping the FSM also stops any children it still has.
            return Stop();
        }

        // The pause between attempts is a fixed one minute, with no backoff.
        var delayMinutes = 1;
        _log.Warning(
            "Failed to create blob transfer job for task {TaskId}. Retry {RetryCount}/{MaxRetries}. Waiting for {WaitTime} minutes",
            data.Configuration.TaskId, currentRetry, _maxRetries, delayMinutes);

        // The retry re-sends the original command with the stored differences and revision. It is
        // handled in NotStarted, the state this method returns to.
        var start =  new TransferFilesMessages.TransferFiles(data.Differences, data.Revision);
        // The timer key is per task, so starting the timer again for the same task replaces one
        // that is still pending.
        Timers.StartSingleTimer(ActorNames.Timers.TransferFileActor(data.Configuration.TaskId), start,
            TimeSpan.FromMinutes(delayMinutes));

        data.RetryCount = currentRetry;
        return GoTo(TransferFilesState.NotStarted).Using(data);
    }

    private State<TransferFilesState, TransferFilesData> HandleTransferJobFailed(
        WaitForTransferJobCompleteMessages.TransferJobFailed command)
    {
        _transferStopwatch.Stop();
        _log.Warning(
            "File transfer failed after {Elapsed:n0}ms for task {TaskId}: {Error}",
            _transferStopwatch.ElapsedMilliseconds, StateData.Configuration.TaskId, command.Error);
        Context.Parent.Tell(new TransferFilesMessages.TransferFilesFailed(command.Error));
        return Stop();
    }

    private State<TransferFilesState, TransferFilesData> FinishTransfer(
        WaitForTransferJobCompleteMessages.TransferJobComplete command)
    {
        _transferStopwatch.Stop();
        _log.Info(
            "File transfer completed in {Elapsed:n0}ms for task {TaskId}",
            _transferStopwatch.ElapsedMilliseconds, StateData.Configuration.TaskId);
        // MalwareScanPending is passed through so the parent can tell that the upload finished
        // while a scan may still be outstanding.
        Context.Parent.Tell(
            new TransferFilesMessages.TransferFilesCompleted(command.MalwareScanPending));

        return Stop();
    }
    
    /// <summary>
    /// Akka sets this because the class implements IWithTimers. It is used only for the
    /// job-creation retry timer.
    /// </summary>
    public ITimerScheduler Timers { get; set; }
}
