using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Actors.Source.AcquireSourceTaskStatus
{
    /// <summary>
    /// Consolidated startup pipeline for a source task. A single message drives the startup
    /// flow so that at most one check is in flight at any time and the app layer decides --
    /// from the task status it receives -- what it is safe for the task to do.
    /// <para>
    /// The pipeline evaluates three checks in order:
    /// <list type="number">
    /// <item><description>Malware-scan wait: if the task is in "WaitingForScanningCompleted"
    /// state, replies with <see cref="AcquireSourceTaskStatusMessages.MalwareScanPending"/>
    /// and the app layer parks the task.</description></item>
    /// <item><description>Orphaned deferred diff: a pending diff with no pending blob transfers
    /// is recovered -- replied <see cref="AcquireSourceTaskStatusMessages.OrphanedCommitPending"/>
    /// only if no blob transfers are pending; otherwise falls through to normal startup flow.</description></item>
    /// <item><description>Tail POST-pending metadata: replied
    /// <see cref="AcquireSourceTaskStatusMessages.PendingMetadataTransmit"/> so the app layer
    /// can resend the persisted unacknowledged batch. If the pending diffs cannot be read
    /// (<see cref="PendingMetadataResult.IsUnreadable"/>), the row is discarded and the
    /// message falls through to <see cref="AcquireSourceTaskStatusMessages.NormalRun"/>
    /// instead.</description></item>
    /// </list>
    /// When none of the above applies, the task proceeds via
    /// <see cref="AcquireSourceTaskStatusMessages.NormalRun"/>.
    /// </para>
    /// Deliberately does NOT query the server for a live revision.
    /// </summary>
    public class AcquireSourceTaskStatusActor : ReceiveActor
    {
        /// <summary>
        /// Each check below has its own error policy: a failed scan check falls back to NormalRun,
        /// while failed orphan or metadata checks reply StatusCheckFailed, because guessing wrong
        /// there could duplicate uploads.
        /// </summary>
        private readonly ISyncStateService _syncStateService;
        private readonly IStateStore _stateStore;
        private readonly IBlobTransferStateStore _blobTransferStateStore;
        private readonly CancellationToken _cancellationToken;
        private readonly Akka.Event.ILoggingAdapter _log = Akka.Event.Logging.GetLogger(Context);

        public AcquireSourceTaskStatusActor(
            ISyncStateService syncStateService,
            IStateStore stateStore,
            IBlobTransferStateStore blobTransferStateStore,
            CancellationToken cancellationToken)
        {
            _syncStateService = syncStateService;
            _stateStore = stateStore;
            _blobTransferStateStore = blobTransferStateStore;
            _cancellationToken = cancellationToken;

            ReceiveAsync<AcquireSourceTaskStatusMessages.AcquireSourceTaskStatus>(HandleAcquireStatus);
        }

        private async Task HandleAcquireStatus(AcquireSourceTaskStatusMessages.AcquireSourceTaskStatus message)
        {
            // Captured before any await, since actor context properties are not reliable after the
            // handler resumes.
            var sender = Sender;
            var self = Self;
            var context = Context;
            var taskId = message.Configuration.TaskId;

            try
            {
                // 1. Malware scan wait.
                try
                {
                    // The scan-wait state is only queried when scanning requires completion. With
                    // any other option this step is skipped with no store call.
                    if (message.Configuration.FileScanningOptions == FileScanningOptions.Malware)
                    {
                        var isWaitingForScan = await _syncStateService.IsWaitingForMalwareScanningCompletedAsync(
                            taskId, StateType.RemoteState, _cancellationToken);
                        if (isWaitingForScan)
                        {
                            _log.Info("Task {TaskId} is waiting for malware scan completion, resuming from that state", taskId);
                            sender.Tell(new AcquireSourceTaskStatusMessages.MalwareScanPending(taskId));
                            return;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    sender.Tell(new AcquireSourceTaskStatusMessages.NormalRun());
                    return;
                }
                catch (Exception ex)
                {
                    _log.Warning(ex, "Malware-scan status check failed for {TaskId}, continuing normally", taskId);
                    sender.Tell(new AcquireSourceTaskStatusMessages.NormalRun());
                    return;
                }

                // 2. Orphaned deferred diff. A pending diff with no pending blob transfers would
                // otherwise be stranded forever; resume at the commit step instead.
                bool hasTransferDiff;
                // The transfer store is only queried when a TransferDiff exists, because of the
                // short-circuit &&. Without a diff, transferring is false.
                bool transferring;
                try
                {
                    hasTransferDiff = await _stateStore.HasTransferDiff(taskId);
                    transferring = hasTransferDiff
                        && await _blobTransferStateStore.IsTransferringBlobsAsync(taskId, _cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    sender.Tell(new AcquireSourceTaskStatusMessages.NormalRun());
                    return;
                }
                catch (Exception ex)
                {
                    // Unlike the scan check, this does not fall back to NormalRun: a normal run on
                    // top of an unseen pending diff could produce it twice.
                    _log.Error(ex, "Orphan-check failed for {TaskId}; stopping task to avoid duplicating a pending deferred diff", taskId);
                    sender.Tell(new AcquireSourceTaskStatusMessages.StatusCheckFailed(taskId));
                    return;
                }

                if (hasTransferDiff)
                {
                    // With blobs still pending, the normal flow resumes the transfers, and the
                    // diff is committed after them. Taking the commit path here would commit
                    // before the blobs exist.
                    if (transferring)
                    {
                        _log.Info("Orphaned TransferDiff detected for task {TaskId} with pending blob transfers; resuming via normal flow", taskId);
                        sender.Tell(new AcquireSourceTaskStatusMessages.NormalRun());
                        return;
                    }

                    _log.Info("Orphaned TransferDiff detected for task {TaskId}; resuming at commit step", taskId);
                    sender.Tell(new AcquireSourceTaskStatusMessages.OrphanedCommitPending(taskId));
                    return;
                }

                // 3. Tail POST pending metadata.
                try
                {
                    var pending = await _stateStore.GetPendingMetadata(taskId);
                    // An unreadable batch cannot be resent. Reconciled is cleared before the row
                    // is deleted, so the next consistency check goes back to the server even if
                    // deletion fails.
                    if (pending != null && pending.IsUnreadable)
                    {
                        _log.Warning("Pending metadata for task {TaskId} with stateId {StateId} could not be read; discarding it and reconciling with the server", taskId, pending.StateId);
                        await _stateStore.SetReconciledWithServer(taskId, false, _cancellationToken);
                        await _stateStore.DeletePendingMetadata(taskId);
                        sender.Tell(new AcquireSourceTaskStatusMessages.NormalRun());
                        return;
                    }

                    if (pending != null)
                    {
                        // The reply carries both the stateId and the diffs, so the app layer can
                        // resend the same batch with the same identity.
                        _log.Info("Pending metadata detected for task {TaskId} with stateId {StateId}; checking server revision before resending", taskId, pending.StateId);
                        sender.Tell(new AcquireSourceTaskStatusMessages.PendingMetadataTransmit(pending.StateId, pending.Diffs));
                        return;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "PendingMetadata check failed for {TaskId}; stopping task to avoid re-posting a batch the server may already have", taskId);
                    sender.Tell(new AcquireSourceTaskStatusMessages.StatusCheckFailed(taskId));
                    return;
                }

                // Reached only when there is no scan wait, no TransferDiff and no pending
                // metadata.
                sender.Tell(new AcquireSourceTaskStatusMessages.NormalRun());
            }
            finally
            {
                context.Stop(self);
            }
        }
    }
}
