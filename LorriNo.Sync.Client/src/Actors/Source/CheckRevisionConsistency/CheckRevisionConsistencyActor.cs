/*
 * Reconciles a task's LocalState with the revision the server reports. It reads the stored
 * RemoteState and sends its revision to the upload revision service. On a server error it stops
 * there. Otherwise LocalState is rebuilt from the server when it is corrupt or when its revision
 * differs. It then marks the task reconciled and replies with whether state was replaced. A
 * cancellation source lives from PreStart to PostStop and is shared by every store and service
 * call. The actor handles one message and stops itself.
 */
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;
using LorriNo.Sync.Synchronizer.Services.UploadRevisionService;
using LorriNo.Sync.Synchronizer.Services.UploadRevisionService.Domain;

namespace LorriNo.Sync.Client.Actors.Source.CheckRevisionConsistency
{
    public class CheckRevisionConsistencyActor : ReceiveActor
    {
        private readonly IUploadRevisionService _uploadRevisionService;
        private readonly IStateStore _stateStore;
        /// <summary>
        /// This source is owned by the actor. It is created in PreStart and cancelled and disposed
        /// in PostStop, so it is null until the actor has started.
        /// </summary>
        private CancellationTokenSource _cts;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Not readonly because each message replaces it with a logger tagged with that task's id
        /// and name.
        /// </summary>
        private Akka.Event.ILoggingAdapter _log = Akka.Event.Logging.GetLogger(Context);

        public CheckRevisionConsistencyActor(
            IUploadRevisionService uploadRevisionService,
            IStateStore stateStore)
        {
            _uploadRevisionService = uploadRevisionService;
            _stateStore = stateStore;

            ReceiveAsync<CheckRevisionConsistencyMessages.CheckRevisionConsistency>(HandleCheckRevisionConsistency);
        }

        protected override void PreStart()
        {
            _cts = new CancellationTokenSource();
            _cancellationToken = _cts.Token;
        }

        protected override void PostStop()
        {
            // Cancel is called before Dispose so that calls still holding _cancellationToken see
            // it as cancelled when the actor stops.
            _cts.Cancel();
            _cts.Dispose();
        }

        private async Task HandleCheckRevisionConsistency(CheckRevisionConsistencyMessages.CheckRevisionConsistency message)
        {
            var sender = Sender;
            var self = Self;
            var context = Context;
            // A null configuration name is logged as "Unnamed" rather than left out of the log
            // context.
            _log = Context.GetLogger()
                .WithContext("ConfigurationId", message.Configuration.TaskId)
                .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");
            try
            {
                // Load current remote state
                var storedState = await _stateStore.GetCurrentState(
                    message.Configuration.TaskId,
                    StateType.RemoteState,
                    cancellationToken: _cancellationToken);

                // Get remote revision from server
                var remoteRevision = await _uploadRevisionService.UploadRevision(
                    message.Configuration.TaskId,
                    storedState.Revision,
                    _cancellationToken);

                // A server error ends the check before any local state or reconciled flag is
                // written.
                if (remoteRevision.IsError)
                {
                    sender.Tell(new CheckRevisionConsistencyMessages.CheckRevisionConsistencyFailed(remoteRevision.ErrorMessage));
                    return;
                }

                // Check for local state corruption (duplicate folder rows, orphan folder/file rows)
                var stateReplaced = false;
                var hasCorruption = await _stateStore.HasStateCorruption(
                    message.Configuration.TaskId, StateType.LocalState, _cancellationToken);
                // Corruption takes precedence over the revision comparison. For example, if local
                // and server revisions are equal but duplicate folder rows exist, LocalState is
                // still replaced and stateReplaced is true.
                if (hasCorruption)
                {
                    _log.Warning("LocalState corruption detected (duplicate folder rows or orphan folder/file rows), replacing LocalState with RemoteState.");
                    await ReplaceLocalStateWithRemote(message.Configuration, remoteRevision);
                    stateReplaced = true;
                }
                else
                {
                    // Compare revisions as fallback - if different, replace local state (remote is source of truth)
                    if (storedState.Revision != remoteRevision.Revision)
                    {
                        // With stored revision 5 and server revision 7, LocalState is rebuilt from
                        // the server's diffs. Equal revisions with no corruption leave state
                        // untouched, and the reply then carries false.
                        _log.Warning(
                            "Server revision differs from local representation, replacing LocalState with RemoteState. (Local Revision: {LocalRevision}, Server Revision: {ServerRevision})",
                            storedState.Revision, remoteRevision.Revision);
                        await ReplaceLocalStateWithRemote(message.Configuration, remoteRevision);
                        stateReplaced = true;
                    }
                }

                // Mark as reconciled with server (both LocalState and RemoteState are consistent)
                await _stateStore.SetReconciledWithServer(message.Configuration.TaskId, true, _cancellationToken);

                // Always send success - the check has completed successfully
                sender.Tell(new CheckRevisionConsistencyMessages.CheckRevisionConsistencyCompleted(stateReplaced));
            }
            catch (OperationCanceledException)
            {
                // If cancellation arrives partway through ReplaceLocalStateWithRemote, the
                // reconciled flag it cleared stays false, because true is written only after a
                // successful check.
                sender.Tell(new CheckRevisionConsistencyMessages.CheckRevisionConsistencyFailed("Operation was cancelled"));
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to check revision consistency");
                sender.Tell(new CheckRevisionConsistencyMessages.CheckRevisionConsistencyFailed(ex.Message));
            }
            finally
            {
                context.Stop(self);
            }
        }

        /// <summary>
        /// The steps run in a fixed order. First the reconciled flag is cleared, so a failure in
        /// any later step leaves the task marked unreconciled. The server diffs are then written
        /// into RemoteState as Confirmed at the server revision. That state is read back and copied
        /// over LocalState as ManualReplace.
        /// </summary>
        private async Task ReplaceLocalStateWithRemote(ISyncConfiguration configuration, UploadRevisionResult remoteRevision)
        {
            await _stateStore.SetReconciledWithServer(
                configuration.TaskId, false, _cancellationToken);
            // This drops any persisted unacknowledged batch for the task, so a later startup finds
            // no pending metadata to resend against the replaced state.
            await _stateStore.DeletePendingMetadata(configuration.TaskId);

            await _stateStore.UpdateState(
                remoteRevision.Diffs,
                configuration.TaskId,
                StateType.RemoteState,
                remoteRevision.Revision,
                Guid.Empty,
                RevisionsStatus.Confirmed,
                remoteRevision.DestinationId,
                cancellationToken: _cancellationToken);

            // RemoteState is re-read after the update so that LocalState receives the resulting
            // full state, not just the diffs that were applied.
            var remoteState = await _stateStore.GetCurrentState(
                configuration.TaskId,
                StateType.RemoteState,
                cancellationToken: _cancellationToken);

            await _stateStore.ReplaceState(
                configuration.TaskId,
                StateType.LocalState,
                remoteState.State,
                remoteState.Revision,
                Guid.Empty,
                RevisionsStatus.ManualReplace,
                Guid.Empty,
                cancellationToken: _cancellationToken);
        }
    }
}
