/*
 * Drives one source-side sync cycle as an Akka.NET finite state machine. A Run message starts it;
 * each state then creates one child actor, tells it a command, and waits for that child's
 * completion or failure reply to pick the next state. A single mutable SourceTaskData object is
 * passed through the transitions. It collects the differences, the pending state id, the
 * reconciliation flag and the error files that later states read. Every handled reply either moves
 * on or calls Stop, so one actor instance runs at most one cycle, and a failure ends the cycle so
 * a later run can retry it. Before most stops, the collected error files are told to the shared
 * error reporting actor, along with a task-resolved notice on success.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using Akka.Actor;
using Akka.Event;
using Akka.Hosting;
using LorriNo.Sync.Client.Actors.ErrorReporting;
using LorriNo.Sync.Client.Actors.Source.AcquireSourceTaskStatus;
using LorriNo.Sync.Client.Actors.Source.CheckPendingTransfers;
using LorriNo.Sync.Client.Actors.Source.CheckRevisionConsistency;
using LorriNo.Sync.Client.Actors.Source.CommitTransferDiff;
using LorriNo.Sync.Client.Actors.Source.CreateDiff;
using LorriNo.Sync.Client.Actors.Source.FolderScanner;
using LorriNo.Sync.Client.Actors.Destination.HealthCheck;
using LorriNo.Sync.Client.Actors.Source.SaveToLocalStore;
using LorriNo.Sync.Client.Actors.Source.SendMetadata;
using LorriNo.Sync.Client.Actors.Source.TransferFiles;
using LorriNo.Sync.Client.Actors.Source.UpdateBlobStore;
using LorriNo.Sync.Client.Actors.Source.WaitForMalwareScan;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;

namespace LorriNo.Sync.Client.Actors.Source;

/// <summary>
/// FSM actor that orchestrates the source sync cycle from scan to metadata and file transfer.
///
/// State flow:
///   NotStarted → AcquiringTaskStatus → (malware scan pending: WaitingForServerMalwareScan) | (orphaned commit: CommittingDiff)
///                                    | (pending metadata: CheckingRevisionConsistency) | (normal run: HealthChecking) | (failed: Stop)
///   HealthChecking → CheckingPendingTransfers → (pending: TransferringFiles) | (none: ScanningFolder) | (failed: Stop)
///   ScanningFolder → (no diffs and reconciled: CreatingDiff) | (otherwise: CheckingRevisionConsistency) | (failed: Stop)
///   CheckingRevisionConsistency → (state replaced: Stop) | (pending metadata: TransferringMetadata)
///                               | (passed: UpdatingBlobStore → SavingToLocalStorage → CreatingDiff) | (failed: CreatingDiff or Stop)
///   CreatingDiff → (diffs: TransferringMetadata) | (no diffs: Stop) | (failed: Stop)
///   TransferringMetadata → (completed: TransferringFiles) | (failed: Stop)
///   TransferringFiles → (completed: CommittingDiff) | (scan pending: WaitingForServerMalwareScan) | (failed: Stop and waits for next cycle)
///   WaitingForServerMalwareScan → (complete: CommittingDiff) | (quarantined: Stop) | (failed/timeout: Stop)
///   CommittingDiff → Stop
/// </summary>
public class SourceTaskActor : FSM<SourceTaskState, ISourceTaskData>
{
    /// <summary>
    /// Creates every child actor of the cycle under this actor's Context, so the children live
    /// under this actor.
    /// </summary>
    private readonly IActorFactory _actorFactory;
    private readonly IStateStore _stateStore;
    private readonly ILoggingAdapter _log;
    private readonly Stopwatch _syncCycleStopwatch;
    /// <summary>
    /// Looked up once from the registry in the constructor; every report of the cycle goes to this
    /// one actor.
    /// </summary>
    private readonly IActorRef _errorReportingActor;

    /// <summary>
    /// Registers one handler per state and the fallback before Initialize. The configuration and
    /// cancellation token live in the state data, so each handler reads them from the event it
    /// receives. Only some children get the token: the revision check, metadata send, local save
    /// and commit children are created without it.
    /// </summary>
    public SourceTaskActor(
        IActorFactory actorFactory,
        IActorRegistry actorRegistry,
        IStateStore stateStore,
        ISyncConfiguration configuration,
        CancellationToken cancellationToken)
    {
        // Started at construction rather than on Run, so the duration logged by the reporting
        // helper counts from actor creation.
        _syncCycleStopwatch = Stopwatch.StartNew();
        _actorFactory = actorFactory;
        _stateStore = stateStore;
        _errorReportingActor = actorRegistry.Get<ErrorReportingActor>();
        // Every log line of this actor carries the task id and name; a null name is logged as
        // Unnamed.
        _log = Logging.GetLogger(Context)
            .WithContext("ConfigurationId", configuration.TaskId)
            .WithContext("ConfigurationName", configuration.Name ?? "Unnamed");

        _log.Debug("Starting source task for configuration {ConfigurationId}", configuration.TaskId);

        // Initialize data
        var initialData = new SourceTaskData
        {
            Configuration = configuration,
            CancellationToken = cancellationToken
        };

        // Start in NotStarted state
        StartWith(SourceTaskState.NotStarted, initialData);

        // Configure state transitions

        // NotStarted → AcquiringTaskStatus: Receive Run message
        When(SourceTaskState.NotStarted, HandleNotStarted);

        // AcquiringTaskStatus → HealthChecking, CheckingRevisionConsistency, WaitingForServerMalwareScan or CommittingDiff
        When(SourceTaskState.AcquiringTaskStatus, HandleAcquiringTaskStatus);

        // HealthChecking → CheckingPendingTransfers
        When(SourceTaskState.HealthChecking, HandleHealthChecking);

        // CheckingPendingTransfers → TransferFiles or ScanningFolder
        When(SourceTaskState.CheckingPendingTransfers, HandleCheckingPendingTransfers);

        // ScanningFolder → CheckingRevisionConsistency or CreatingDiff
        When(SourceTaskState.ScanningFolder, HandleScanningFolder);

        // CheckingRevisionConsistency → UpdatingBlobStore
        When(SourceTaskState.CheckingRevisionConsistency, HandleCheckingRevisionConsistency);

        // UpdatingBlobStore → SavingToLocalStorage
        When(SourceTaskState.UpdatingBlobStore, HandleUpdatingBlobStore);

        // SavingToLocalStorage → CreatingDiff
        When(SourceTaskState.SavingToLocalStorage, HandleSavingToLocalStorage);

        // CreatingDiff → SendMetadata
        When(SourceTaskState.CreatingDiff, HandleCreatingDiff);

        // SendMetadata → TransferFiles
        When(SourceTaskState.TransferringMetadata, HandleTransferringMetadata);

        // TransferFiles → CommittingDiff or WaitingForServerMalwareScan
        When(SourceTaskState.TransferringFiles, HandleTransferringFiles);

        // WaitingForServerMalwareScan → CommittingDiff or Stop
        When(SourceTaskState.WaitingForServerMalwareScan, HandleWaitingForServerMalwareScan);

        // CommittingDiff → Stop
        When(SourceTaskState.CommittingDiff, HandleCommittingDiff);

        // Each handler returns null for any message it does not match, and the FSM routes those
        // here. The message is logged and the state kept, so a second Run arriving mid-cycle is
        // ignored rather than restarting the cycle.
        WhenUnhandled(state =>
        {
            _log.Warning("Unhandled message {0} in state {1}", state.FsmEvent.GetType().Name, StateName);
            return Stay();
        });

        // Initialize the FSM
        Initialize();
    }

    /// <summary>
    /// Only Run starts the cycle. The status check runs before any scanning because its reply
    /// decides whether to resume interrupted work or run normally. If the state data is not a
    /// SourceTaskData, the null return makes Run unhandled and the actor stays in NotStarted.
    /// </summary>
    private State<SourceTaskState, ISourceTaskData> HandleNotStarted(Event<ISourceTaskData> state)
    {
        if (state.FsmEvent is not SourceTaskMessages.Run) return null;

        // Start the sync cycle
        if (state.StateData is SourceTaskData data)
        {
            // Create and start AcquireSourceTaskStatusActor as child
            var acquireStatusActor = _actorFactory.CreateActor<AcquireSourceTaskStatusActor>(
                Context,
                [data.CancellationToken],
                "acquire-source-task-status");
            // Telling before the state change is fine: the reply cannot be processed until this
            // handler returns, and by then the FSM is in AcquiringTaskStatus.
            acquireStatusActor.Tell(new AcquireSourceTaskStatusMessages.AcquireSourceTaskStatus(data.Configuration));

            // Using(data) carries the same object forward; later states mutate it in place instead
            // of replacing it.
            return GoTo(SourceTaskState.AcquiringTaskStatus).Using(data);
        }

        return null;
    }

    /// <summary>
    /// Routes on the status reply. Each resumption case skips the health check and folder scan and
    /// enters the pipeline further along, at the malware wait, the commit or the revision check.
    /// </summary>
    private State<SourceTaskState, ISourceTaskData> HandleAcquiringTaskStatus(Event<ISourceTaskData> state)
    {
        switch (state.FsmEvent)
        {
            case AcquireSourceTaskStatusMessages.MalwareScanPending:
                if (state.StateData is SourceTaskData dataMalware)
                {
                    _log.Info("Resuming from waiting for malware scan");

                    var waitActor = _actorFactory.CreateActor<WaitForMalwareScanCompleteActor>(
                        Context, [dataMalware.CancellationToken],
                        "wait-for-malware-scan");
                    // Self is passed so the wait actor's completion, quarantine, failure or
                    // timeout reply comes back to this actor in WaitingForServerMalwareScan.
                    waitActor.Tell(new WaitForMalwareScanMessages.Wait(dataMalware.Configuration, Self));

                    return GoTo(SourceTaskState.WaitingForServerMalwareScan).Using(dataMalware);
                }

                return null;

            // Only the commit remains on this branch, so the commit child is told directly and the
            // cycle ends when it replies.
            case AcquireSourceTaskStatusMessages.OrphanedCommitPending:
                if (state.StateData is SourceTaskData dataOrphaned)
                {
                    _log.Info("Resuming deferred diff commit for task {TaskId}", dataOrphaned.Configuration.TaskId);

                    var orphanedCommitActor = _actorFactory.CreateActor<CommitTransferDiffActor>(Context, "commit-transfer-diff");
                    orphanedCommitActor.Tell(
                        new CommitTransferDiffMessages.Commit(dataOrphaned.Configuration.TaskId));
                    return GoTo(SourceTaskState.CommittingDiff).Using(dataOrphaned);
                }
                return null;

            case AcquireSourceTaskStatusMessages.NormalRun:
                if (state.StateData is SourceTaskData data)
                {
                    // Proceed to health check
                    var healthCheckActor = _actorFactory.CreateActor<HealthCheckActor>(
                        Context,
                        [data.CancellationToken],
                        "health-check");
                    healthCheckActor.Tell(new HealthCheckMessages.DoHealthCheck(data.Configuration));

                    return GoTo(SourceTaskState.HealthChecking).Using(data);
                }

                return null;

            // The diffs and state id from the reply are stored before the revision check. On
            // success, that check's handler sees PendingStateId set and resends these diffs with
            // the stored id instead of building a new diff.
            case AcquireSourceTaskStatusMessages.PendingMetadataTransmit transmit:
                if (state.StateData is SourceTaskData dataPending)
                {
                    _log.Info("Pending metadata found for task {TaskId} with stateId {StateId}; checking server revision before resending",
                        dataPending.Configuration.TaskId, transmit.StateId);

                    dataPending.Differences = transmit.Diffs;
                    dataPending.PendingStateId = transmit.StateId;

                    // Check the server's revision before resending the pending metadata.
                    var checkActor = _actorFactory.CreateActor<CheckRevisionConsistencyActor>(
                        Context,
                        "check-revision-consistency");
                    checkActor.Tell(
                        new CheckRevisionConsistencyMessages.CheckRevisionConsistency(dataPending.Configuration));

                    return GoTo(SourceTaskState.CheckingRevisionConsistency).Using(dataPending);
                }

                return null;

            // Stops without an error report; the next cycle repeats the status check.
            case AcquireSourceTaskStatusMessages.StatusCheckFailed failed:
                _log.Warning("Acquire source task status failed for task {TaskId}; stopping to retry next cycle", failed.TaskId);
                return Stop();

            default:
                return null;
        }
    }

    private State<SourceTaskState, ISourceTaskData> HandleHealthChecking(Event<ISourceTaskData> state)
    {
        switch (state.FsmEvent)
        {
            // Only a passing health check leads to the pending-transfer lookup; a failure stops
            // before any local work starts.
            case HealthCheckMessages.HealthCheckCompleted:
                // Health check passed, check for pending transfers
                if (state.StateData is SourceTaskData data)
                {
                    var checkPendingActor = _actorFactory.CreateActor<CheckPendingTransfersActor>(
                        Context,
                        [data.CancellationToken],
                        "check-pending-transfers");
                    checkPendingActor.Tell(
                        new CheckPendingTransfersMessages.CheckPendingTransfers(data.Configuration.TaskId));

                    return GoTo(SourceTaskState.CheckingPendingTransfers).Using(data);
                }

                return null;

            // No error report is sent on this branch.
            case HealthCheckMessages.HealthCheckFailed:
                if (state.StateData is SourceTaskData dataFail)
                {
                    _log.Warning("Health check failed for task {TaskId}", dataFail.Configuration.TaskId);
                    return Stop();
                }
                return null;

            default:
                return null;
        }
    }

    private State<SourceTaskState, ISourceTaskData> HandleCheckingPendingTransfers(Event<ISourceTaskData> state)
    {
        switch (state.FsmEvent)
        {
            // Uploads left from an earlier run are resumed by task id alone. The scan, diff and
            // metadata steps are skipped, and data.Differences is not set on this path.
            case CheckPendingTransfersMessages.PendingTransfersFound pending:
                if (state.StateData is SourceTaskData data)
                {
                    _log.Info("Pending transfers found for task {TaskId}, resuming file transfer", pending.TaskId);

                    // Resume file transfers from disk using the pending transfer record
                    var transferActor = _actorFactory.CreateActor<TransferFilesActor>(
                        Context,
                        [data.Configuration, data.CancellationToken],
                        "transfer-files");
                    transferActor.Tell(new TransferFilesMessages.ContinueTransferFiles(pending.TaskId));

                    return GoTo(SourceTaskState.TransferringFiles).Using(data);
                }

                return null;

            // With nothing left to resume, the cycle starts fresh from a folder scan.
            case CheckPendingTransfersMessages.NoPendingTransfers:
                if (state.StateData is SourceTaskData dataNone)
                {
                    _log.Debug("No pending transfers found, scanning folder");

                    // Start folder scan
                    var scanActor = _actorFactory.CreateActor<FolderScannerActor>(
                        Context,
                        [dataNone.CancellationToken],
                        "folder-scanner");
                    scanActor.Tell(new FolderScannerCommands.StartScan(dataNone.Configuration));

                    return GoTo(SourceTaskState.ScanningFolder).Using(dataNone);
                }

                return null;
            default:
                return null;
        }
    }

    private State<SourceTaskState, ISourceTaskData> HandleScanningFolder(Event<ISourceTaskData> state)
    {
        switch (state.FsmEvent)
        {
            // An empty difference list with HasReconciledWithServer true is the only result that
            // skips the consistency check, blob store update and local save. CreateDiff then looks
            // for diffs recorded earlier but not yet sent. Every other result goes through the
            // consistency check, including an empty scan that is not yet reconciled.
            case FolderScannerCommands.FolderScanningComplete msg:
                if (state.StateData is SourceTaskData data)
                {
                    // Example: 0 differences and reconciled goes to CreatingDiff; 0 differences
                    // and not reconciled goes to the consistency check with an empty list; 5
                    // differences go to the consistency check with those 5.
                    if (msg.Differences.IsEmpty)
                    {
                        if (msg.HasReconciledWithServer)
                        {
                            _log.Debug("No changes detected, checking for untransmitted diffs.");
                            var createDiffActor = _actorFactory.CreateActor<CreateDiffActor>(Context,
                                [data.CancellationToken],
                                "create-diff");
                            createDiffActor.Tell(new CreateDiffMessages.CreateDiff(data.Configuration));
                            return GoTo(SourceTaskState.CreatingDiff).Using(data);
                        }

                        _log.Info("No changes detected but server baseline not yet reconciled; running revision consistency check to reconcile against the server baseline");
                    }
                    else
                    {
                        _log.Info("{Differences} Differences found, checking revision consistency", msg.Differences.Length);
                    }

                    // Proceed to revision consistency check
                    data.Differences = msg.Differences;
                    // A failed consistency check reads this flag to choose between stopping and
                    // recovering through diff creation. The differences stored just above feed the
                    // blob store update.
                    data.HasReconciledWithServer = msg.HasReconciledWithServer;

                    // Create and start CheckRevisionConsistencyActor as child
                    var checkRevisionConsistencyActor = _actorFactory.CreateActor<CheckRevisionConsistencyActor>(
                        Context,
                        "check-revision-consistency");
                    checkRevisionConsistencyActor.Tell(
                        new CheckRevisionConsistencyMessages.CheckRevisionConsistency(data.Configuration));

                    return GoTo(SourceTaskState.CheckingRevisionConsistency).Using(data);
                }

                return null;

            // Stops without an error report, so no task-resolved notice is sent for this cycle.
            case FolderScannerCommands.FolderScanFailed failed:
                if (state.StateData is SourceTaskData)
                {
                    _log.Warning("Scan failed with error: {0}", failed.Error);
                    return Stop();
                }

                return null;

            default:
                return null;
        }
    }

    /// <summary>
    /// On success there are three outcomes: a rebuilt local state ends the cycle, a set
    /// PendingStateId resends the old metadata, and otherwise the blob store path continues. This
    /// actor sets PendingStateId only when handling the pending-metadata status reply, so a cycle
    /// that came through the folder scan takes the blob store path here.
    /// </summary>
    private State<SourceTaskState, ISourceTaskData> HandleCheckingRevisionConsistency(Event<ISourceTaskData> state)
    {
        switch (state.FsmEvent)
        {
            case CheckRevisionConsistencyMessages.CheckRevisionConsistencyCompleted completed:
                if (state.StateData is SourceTaskData data)
                {
                    if (completed.StateReplaced)
                    {
                        // LocalState was rebuilt (server moved ahead or LocalState was corrupt).
                        // Stop this cycle and re-scan against the refreshed baseline next run.
                        _log.Info("LocalState was rebuilt during revision consistency check (server moved ahead or LocalState was corrupt); stopping this cycle to re-scan against the refreshed baseline next run");
                        // Reported as a success, so the task-resolved notice is sent even though
                        // nothing was transmitted this cycle.
                        ReportErrorFilesAsync(data, isSuccess: true);
                        return Stop();
                    }

                    // A pending metadata set from a previous session is resent with its original state id.
                    if (data.PendingStateId is { } oldStateId)
                    {
                        _log.Info("Server revision unchanged, resending pending metadata with stateId {StateId}", oldStateId);

                        // The stored state id is reused rather than a new one from CreateDiff, so
                        // the server receives the same metadata set under the same id as before.
                        var sendMetadataActor = _actorFactory.CreateActor<SendMetadataActor>(Context, "send-metadata");
                        sendMetadataActor.Tell(
                            new SendMetadataMessages.SendMetadata(data.Configuration, data.Differences, oldStateId));

                        return GoTo(SourceTaskState.TransferringMetadata).Using(data);
                    }

                    _log.Debug("Revision consistency check passed, updating blob store");

                    // Proceed to update blob store
                    var updateBlobStoreActor = _actorFactory.CreateActor<UpdateBlobStoreActor>(
                        Context,
                        [data.CancellationToken],
                        "update-blob-store");
                    // The scan's differences are passed in; the reply returns the list actually
                    // processed plus any error files.
                    updateBlobStoreActor.Tell(
                        new UpdateBlobStoreMessages.UpdateBlobStore(data.Configuration, data.Differences));

                    return GoTo(SourceTaskState.UpdatingBlobStore).Using(data);
                }

                return null;

            case CheckRevisionConsistencyMessages.CheckRevisionConsistencyFailed failed:
                if (state.StateData is SourceTaskData dataRev)
                {
                    // Example: a pending resend (PendingStateId set) stops here, and so does a
                    // scan that reported HasReconciledWithServer false. Only a scan-originated
                    // cycle that had reconciled falls back to CreateDiff, and that fallback skips
                    // the blob store update and local save.
                    if (dataRev.PendingStateId is not null || !dataRev.HasReconciledWithServer)
                    {
                        // With pending metadata, or without reconciliation against the server,
                        // a new diff cannot be created safely. Stop and retry next cycle.
                        _log.Warning("Revision consistency check failed with pending metadata or while not reconciled with the server; stopping to retry next cycle: {Error}", failed.Error);
                        ReportErrorFilesAsync(dataRev, isSuccess: false);
                        return Stop();
                    }

                    _log.Warning("Revision consistency check failed, recovering via diff creation: {Error}", failed.Error);

                    var createDiffActor = _actorFactory.CreateActor<CreateDiffActor>(Context,
                        [dataRev.CancellationToken],
                        "create-diff");
                    createDiffActor.Tell(new CreateDiffMessages.CreateDiff(dataRev.Configuration));

                    return GoTo(SourceTaskState.CreatingDiff).Using(dataRev);
                }

                return null;

            default:
                return null;
        }
    }

    private State<SourceTaskState, ISourceTaskData> HandleUpdatingBlobStore(Event<ISourceTaskData> state)
    {
        switch (state.FsmEvent)
        {
            // ErrorFiles is first filled here. msg.Differences, the list returned by the blob
            // store step, is what gets saved locally; data.Differences still holds the scan list
            // until CreateDiff replaces it.
            case UpdateBlobStoreMessages.UpdateBlobStoreCompleted msg:
                if (state.StateData is SourceTaskData data)
                {
                    _log.Info("Blob store updated: {FileCount} files processed, {ErrorCount} errors",
                        msg.Differences.Length, msg.ErrorFiles.Length);
                    data.ErrorFiles = msg.ErrorFiles;

                    // Save to local store
                    var saveToLocalStoreActor = _actorFactory.CreateActor<SaveToLocalStoreActor>(Context, "save-to-local-store");
                    saveToLocalStoreActor.Tell(
                        new SaveToLocalStoreMessages.SaveToLocalStore(data.Configuration, msg.Differences));
                    return GoTo(SourceTaskState.SavingToLocalStorage).Using(data);
                }

                return null;

            // The failure reply carries its own error file list, stored so the report sent just
            // after it includes the files that failed.
            case UpdateBlobStoreMessages.UpdateBlobStoreFailed failed:
                if (state.StateData is SourceTaskData dataFail)
                {
                    _log.Warning("Update failed with error: {0}", failed.Error);
                    dataFail.ErrorFiles = failed.ErrorFiles;
                    ReportErrorFilesAsync(dataFail, isSuccess: false);
                    return Stop();
                }

                return null;

            default:
                return null;
        }
    }

    private State<SourceTaskState, ISourceTaskData> HandleSavingToLocalStorage(Event<ISourceTaskData> state)
    {
        switch (state.FsmEvent)
        {
            // From here the scan path joins the recovery path of the consistency check and the
            // no-change path of the scan, all ending in CreatingDiff.
            case SaveToLocalStoreMessages.SaveToLocalStoreCompleted:
                if (state.StateData is SourceTaskData data)
                {
                    _log.Debug("Local store saved successfully");

                    // Create diff after local state is persisted
                    var createDiffActor = _actorFactory.CreateActor<CreateDiffActor>(Context,
                        [data.CancellationToken],
                        "create-diff");
                    createDiffActor.Tell(new CreateDiffMessages.CreateDiff(data.Configuration));

                    return GoTo(SourceTaskState.CreatingDiff).Using(data);
                }

                return null;

            // The report includes the error files collected by the blob store step that ran just
            // before.
            case SaveToLocalStoreMessages.SaveToLocalStoreFailed failed:
                if (state.StateData is SourceTaskData dataFail)
                {
                    _log.Warning("Save failed with error: {0}", failed.Error);
                    ReportErrorFilesAsync(dataFail, isSuccess: false);
                    return Stop();
                }

                return null;

            default:
                return null;
        }
    }

    /// <summary>
    /// A successful reply replaces data.Differences, so from here on the transfer uses the diff
    /// produced by CreateDiff rather than the scan list.
    /// </summary>
    private State<SourceTaskState, ISourceTaskData> HandleCreatingDiff(Event<ISourceTaskData> state)
    {
        switch (state.FsmEvent)
        {
            case CreateDiffMessages.CreateDiffCompleted completed:
                if (state.StateData is SourceTaskData data)
                {
                    // An empty diff means nothing to send; the cycle ends as a success, which also
                    // sends the task-resolved notice.
                    if (completed.Differences.Length == 0)
                    {
                        _log.Debug("No differences found, stopping this run.");
                        ReportErrorFilesAsync(data, isSuccess: true);
                        return Stop();
                    }

                    // Differences found, transfer metadata
                    data.Differences = completed.Differences;

                    _log.Info("{DiffCount} diffs to transmit", completed.Differences.Length);

                    // The new StateId from CreateDiff is sent with the diffs, whereas the resend
                    // path uses the stored pending id.
                    var sendMetadataActor = _actorFactory.CreateActor<SendMetadataActor>(Context, "send-metadata");
                    sendMetadataActor.Tell(
                        new SendMetadataMessages.SendMetadata(data.Configuration, completed.Differences,
                            completed.StateId));

                    return GoTo(SourceTaskState.TransferringMetadata).Using(data);
                }

                return null;

            case CreateDiffMessages.CreateDiffFailed:
                if (state.StateData is SourceTaskData dataFail)
                {
                    ReportErrorFilesAsync(dataFail, isSuccess: false);
                    return Stop();
                }

                return null;

            default:
                return null;
        }
    }

    /// <summary>
    /// Whichever branch led here, data.Differences holds the list that was sent. It is passed to
    /// the transfer together with the revision the server returned.
    /// </summary>
    private State<SourceTaskState, ISourceTaskData> HandleTransferringMetadata(Event<ISourceTaskData> state)
    {
        switch (state.FsmEvent)
        {
            case SendMetadataMessages.SendMetadataCompleted metadataResponse:
                if (state.StateData is SourceTaskData data)
                {
                    _log.Info("Metadata sent, transitioning to TransferringFiles");

                    // Transition to TransferringFiles and tell TransferFilesActor to start with the accepted revision
                    var transferActor = _actorFactory.CreateActor<TransferFilesActor>(
                        Context,
                        [data.Configuration, data.CancellationToken],
                        "transfer-files");
                    transferActor.Tell(new TransferFilesMessages.TransferFiles(data.Differences, metadataResponse.Revision));

                    // GoTo without Using keeps the current data object, which is the same one the
                    // earlier states mutated.
                    return GoTo(SourceTaskState.TransferringFiles);
                }

                return null;

            case SendMetadataMessages.SendMetadataFailed:
                if (state.StateData is SourceTaskData dataFail)
                {
                    // The failure reply carries no error detail to log; the report uses whatever
                    // error files data already holds.
                    _log.Warning("Failed to send metadata to server");
                    ReportErrorFilesAsync(dataFail, isSuccess: false);
                    return Stop();
                }

                return null;

            default:
                return null;
        }
    }

    /// <summary>
    /// Handles replies to both the fresh TransferFiles command and the resumed
    /// ContinueTransferFiles command, since both paths enter this state.
    /// </summary>
    private State<SourceTaskState, ISourceTaskData> HandleTransferringFiles(Event<ISourceTaskData> state)
    {
        switch (state.FsmEvent)
        {
            case TransferFilesMessages.TransferFilesCompleted completed:
                if (state.StateData is SourceTaskData data)
                {
                    // When the server still has to scan the uploads, the commit waits for the scan
                    // actor's reply; otherwise the commit is started at once.
                    if (completed.MalwareScanPending)
                    {
                        var waitActor = _actorFactory.CreateActor<WaitForMalwareScanCompleteActor>(
                            Context, [data.CancellationToken],
                            "wait-for-malware-scan");
                        waitActor.Tell(new WaitForMalwareScanMessages.Wait(data.Configuration, Self));

                        return GoTo(SourceTaskState.WaitingForServerMalwareScan);
                    }

                    _log.Info("Transfer completed, committing deferred diff");

                    var commitActor = _actorFactory.CreateActor<CommitTransferDiffActor>(Context, "commit-transfer-diff");
                    commitActor.Tell(
                        new CommitTransferDiffMessages.Commit(data.Configuration.TaskId));

                    return GoTo(SourceTaskState.CommittingDiff);
                }

                return null;

            // The transfer error itself is only logged. The report carries data.ErrorFiles, which
            // holds the blob store's error files only if that step ran in this cycle.
            case TransferFilesMessages.TransferFilesFailed transferResponse:
                if (state.StateData is SourceTaskData dataFail)
                {
                    _log.Warning("Transfer failed with error: {0}", transferResponse.Error);
                    ReportErrorFilesAsync(dataFail, isSuccess: false);
                    return Stop();
                }

                return null;

            default:
                return null;
        }
    }

    /// <summary>
    /// Entered both from a resumed status and after a transfer. The actor waits passively for one
    /// of four replies from the wait actor, and only a completed scan leads to a commit.
    /// </summary>
    private State<SourceTaskState, ISourceTaskData> HandleWaitingForServerMalwareScan(Event<ISourceTaskData> state)
    {
        switch (state.FsmEvent)
        {
            case WaitForMalwareScanMessages.MalwareScanComplete:
                if (state.StateData is SourceTaskData dataComplete)
                {
                    _log.Info("Server malware scan complete, committing deferred diff");

                    var commitActor = _actorFactory.CreateActor<CommitTransferDiffActor>(Context, "commit-transfer-diff");
                    commitActor.Tell(
                        new CommitTransferDiffMessages.Commit(dataComplete.Configuration.TaskId));

                    return GoTo(SourceTaskState.CommittingDiff);
                }

                return null;

            // Quarantine ends the cycle without committing and is reported as a failure, so no
            // task-resolved notice is sent.
            case WaitForMalwareScanMessages.MalwareScanQuarantined:
                if (state.StateData is SourceTaskData dataQuarantined)
                {
                    _log.Info("Infected files quarantined, deferred diff discarded");
                    ReportErrorFilesAsync(dataQuarantined, isSuccess: false);
                    return Stop();
                }

                return null;

            case WaitForMalwareScanMessages.MalwareScanFailed failed:
                if (state.StateData is SourceTaskData dataFail)
                {
                    _log.Error("Server malware scan post-processing failed: {Error}", failed.Error);
                    ReportErrorFilesAsync(dataFail, isSuccess: false);
                    return Stop();
                }

                return null;

            // A timeout is treated like any other failure: it is reported without the resolved
            // notice, and a later cycle's status check decides how to resume.
            case WaitForMalwareScanMessages.MalwareScanTimeout:
                if (state.StateData is SourceTaskData dataTimeout)
                {
                    _log.Warning("Server malware scan timed out");
                    ReportErrorFilesAsync(dataTimeout, isSuccess: false);
                    return Stop();
                }

                return null;

            default:
                return null;
        }
    }

    /// <summary>
    /// Both replies end the cycle, but only the successful commit sends an error report.
    /// </summary>
    private State<SourceTaskState, ISourceTaskData> HandleCommittingDiff(Event<ISourceTaskData> state)
    {
        switch (state.FsmEvent)
        {
            case CommitTransferDiffMessages.CommitTransferDiffCompleted:
                if (state.StateData is SourceTaskData data)
                {
                    _log.Debug("Deferred diff committed successfully");
                    ReportErrorFilesAsync(data, true);
                    return Stop();
                }
                // break falls through to the shared return null, so a state data of another type
                // is treated as unhandled.
                break;

            case CommitTransferDiffMessages.CommitTransferDiffFailed failed:
                if (state.StateData is SourceTaskData)
                {
                    // This branch stops without calling the reporting helper.
                    _log.Error("Failed to commit deferred diff after retries: {Error}", failed.Error);
                    return Stop();
                }
                break;
        }

        return null;
    }

    // --- Helper methods ---

    /// <summary>
    /// Reports error files from the completed sync cycle to the central ErrorReportingActor.
    /// Sends the error files, the resolved error files and, on success, the task resolution.
    /// </summary>
    private void ReportErrorFilesAsync(SourceTaskData data, bool isSuccess)
    {
        // Runs synchronously: each report is a fire-and-forget Tell, and the caller returns Stop
        // right after, so nothing waits for the error reporting actor to process them.
        var taskId = data.Configuration.TaskId;
        // Milliseconds since the actor was constructed, including the status check and any resumed
        // work.
        var syncDuration = _syncCycleStopwatch.ElapsedMilliseconds;

        _log.Debug("Sync cycle completed in {Elapsed:n0}ms (success={IsSuccess})", syncDuration, isSuccess);

        try
        {
            // The error-file report is skipped when the list is empty. The resolved report below
            // is sent on every call with the same list, so the receiver gets the current set even
            // when it holds no files.
            if (!data.ErrorFiles.IsEmpty)
            {
                _log.Info("Reporting {Count} error files for task {TaskId}", data.ErrorFiles.Length, taskId);
                _errorReportingActor.Tell(new ErrorReportingMessages.ReportErrorFiles(
                    TaskId: taskId,
                    IsSource: true,
                    ErrorFiles: data.ErrorFiles));
            }

            _errorReportingActor.Tell(new ErrorReportingMessages.ReportResolvedErrorFiles(
                TaskId: taskId,
                IsSource: true,
                ErrorFiles: data.ErrorFiles));

            // Only successful endings send the task-resolved notice; failures still send the two
            // file reports.
            if (isSuccess)
            {
                _errorReportingActor.Tell(new ErrorReportingMessages.ReportTaskResolved(taskId, IsSource: true));
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and swallowed, so the caller still returns Stop and the
            // cycle ends normally.
            _log.Warning(ex, "Failed to report error files for task {TaskId}", taskId);
        }
    }
}
