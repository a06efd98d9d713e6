/*
 * Runs each step of a destination sync task by starting a child actor for it. CreateActorByState
 * picks a creator by state, and each creator spawns a named child under the owning actor's
 * context. It then sends that child one start message built from DestinationTaskData and returns
 * an FSM transition to the same state with the same data. DestinationTaskData is one mutable
 * object shared by all steps, so later steps read results that earlier steps stored in it, such as
 * differences, folder items, writer results and errors.
 */
using Akka.Actor;
using LorriNo.Sync.Client.Actors.Destination.CleanUp;
using LorriNo.Sync.Client.Actors.Destination.DownloadBlobs;
using LorriNo.Sync.Client.Actors.Destination.DownloadRemoteState;
using LorriNo.Sync.Client.Actors.Destination.FetchFolderStructure;
using LorriNo.Sync.Client.Actors.Destination.FetchLocalRevision;
using LorriNo.Sync.Client.Actors.Destination.HealthCheck;
using LorriNo.Sync.Client.Actors.Destination.LoadDiff;
using LorriNo.Sync.Client.Actors.Destination.RedownloadFailedBlobs;
using LorriNo.Sync.Client.Actors.Destination.ReportError;
using LorriNo.Sync.Client.Actors.Destination.ReportRevisionResolved;
using LorriNo.Sync.Client.Actors.Destination.SendDesktopNotification;
using LorriNo.Sync.Client.Actors.Destination.SynchronizeLocation;
using LorriNo.Sync.Client.Actors.Destination.UpdateDestinationFolder;
using LorriNo.Sync.Client.Actors.Destination.UpdateRemoteState;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using CreateActor = Akka.Actor.FSMBase.State<LorriNo.Sync.Client.Actors.Destination.DestinationTaskState, LorriNo.Sync.Client.Actors.Destination.DestinationTaskData>;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.Destination
{
    public class DestinationActorFactory
    {
        private IActorFactory _actorFactory;
        /// <summary>
        /// Context of the owning actor; children are created through it, and its Self is the actor
        /// that owns them.
        /// </summary>
        private IActorContext _context;
        /// <summary>
        /// Used only to build the returned GoTo transitions.
        /// </summary>
        private DestinationTaskActor _destinationTaskActor;

        public DestinationActorFactory(IActorFactory actorFactory, IActorContext context, DestinationTaskActor destinationTaskActor)
        {
            _actorFactory = actorFactory;
            _context = context;
            _destinationTaskActor = destinationTaskActor;
        }

        /// <summary>
        /// Each known state maps to exactly one creator; a value not listed throws
        /// ArgumentOutOfRangeException instead of returning a transition.
        /// </summary>
        public CreateActor CreateActorByState(DestinationTaskState state, DestinationTaskData data)
        {
            return state switch
            {
                DestinationTaskState.HealthChecking => CreateHealthCheckActor(state, data),
                DestinationTaskState.FetchingFolderStructure => CreateFetchFolderStructureActor(state, data),
                DestinationTaskState.DownloadingAndStoreRemoteState => CreateDownloadRemoteStateActor(state, data),
                DestinationTaskState.DownloadingBlobs => CreateDownloadBlobsActor(state, data),
                DestinationTaskState.UpdatingRemoteState => CreateUpdateRemoteStateActor(state, data),
                DestinationTaskState.UpdatingDestinationFolder => CreateUpdateDestinationFolderActor(state, data),
                DestinationTaskState.ReportingErrors => CreateReportErrorActor(state, data),
                DestinationTaskState.SendingNotification => CreateSendDesktopNotificationActor(state, data),
                DestinationTaskState.SynchronizingLocation => CreateSynchronizeLocationActor(state, data),
                DestinationTaskState.RedownloadingFailedBlobs => CreateRedownloadFailedBlobsActor(state, data),
                DestinationTaskState.CleaningDestinationTaskJob => CreateCleanUpActor(state, data),
                DestinationTaskState.FetchingLocalRevision => CreateFetchLocalRevisionActor(state, data),
                DestinationTaskState.LoadingDiff => CreateLoadDiffActor(state, data),
                DestinationTaskState.ReportingRevisionResolved => ReportingRevisionResolved(state, data),
                _ => throw new ArgumentOutOfRangeException(nameof(state), state, null)
            };
        }


        private CreateActor CreateHealthCheckActor(DestinationTaskState state, DestinationTaskData data)
        {
            // Creators that pass data.CancellationToken give it to the child as a constructor
            // argument; the download remote state, update remote state, report error, fetch local
            // revision and clean up children get none.
            var childRef = _actorFactory.CreateActor<HealthCheckActor>(_context, [data.CancellationToken], "health-check");
            childRef.Tell(new HealthCheckMessages.DoHealthCheck(data.Configuration));

            // Stays in the requested state and keeps the same data instance, so setters applied to
            // it later are seen by every following step.
            return _destinationTaskActor.GoTo(state).Using(data);
        }

        private CreateActor CreateFetchFolderStructureActor(DestinationTaskState state, DestinationTaskData data)
        {
            var childRef = _actorFactory.CreateActor<FetchFolderStructureActor>(_context, [data.CancellationToken], "fetch-folder-structure");
            childRef.Tell(new FetchFolderStructureMessages.FetchFolderStructure(data.Configuration));

            return _destinationTaskActor.GoTo(state).Using(data);
        }

        private CreateActor CreateDownloadRemoteStateActor(DestinationTaskState state, DestinationTaskData data)
        {
            var childRef = _actorFactory.CreateActor<DownloadRemoteStateActor>(_context, "download-remote-state");
            // Sends LocalRevisionNumber, which is still 0 unless an earlier step set it.
            childRef.Tell(new DownloadRemoteStateMessages.DownloadRemoteState(data.Configuration, data.LocalRevisionNumber));

            return _destinationTaskActor.GoTo(state).Using(data);
        }

        private CreateActor CreateDownloadBlobsActor(DestinationTaskState state, DestinationTaskData data)
        {
            var childRef = _actorFactory.CreateActor<DownloadBlobsActor>(_context, [data.CancellationToken], "download-blobs");
            // RemoteDifferences is a default ImmutableArray until assigned, and enumerating a
            // default ImmutableArray throws, so an earlier step must set it before this state
            // starts.
            childRef.Tell(new DownloadBlobsMessages.DownloadBlobs(data.Configuration, data.RemoteDestinationId, data.RemoteDifferences));

            return _destinationTaskActor.GoTo(state).Using(data);
        }

        private CreateActor CreateLoadDiffActor(DestinationTaskState state, DestinationTaskData data)
        {
            var childRef = _actorFactory.CreateActor<LoadDiffActor>(_context, [data.CancellationToken], "load-diff");
            childRef.Tell(new LoadDiffActorMessages.LoadDiff(data.Configuration));

            return _destinationTaskActor.GoTo(state).Using(data);
        }

        private CreateActor CreateUpdateRemoteStateActor(DestinationTaskState state, DestinationTaskData data)
        {
            var childRef = _actorFactory.CreateActor<UpdateRemoteStateActor>(_context, "update-remote-state");
            // Sends the revision number, destination id and differences stored earlier, so these
            // three must describe the same remote revision.
            childRef.Tell(new UpdateRemoteStateMessages.UpdateRemoteState(data.Configuration, data.RemoteRevisionNumber, data.RemoteDestinationId, data.RemoteDifferences));

            return _destinationTaskActor.GoTo(state).Using(data);
        }

        private CreateActor CreateUpdateDestinationFolderActor(DestinationTaskState state, DestinationTaskData data)
        {
            var childRef = _actorFactory.CreateActor<UpdateDestinationFolderActor>(_context, [data.CancellationToken], "update-destination-folder");
            // Uses the FolderStructureItems stored in the data, which are default until an earlier
            // step assigns them.
            childRef.Tell(new UpdateDestinationFolderActorMessages.UpdateDestinationFolder(data.Configuration, data.FolderStructureItems));

            return _destinationTaskActor.GoTo(state).Using(data);
        }


        private CreateActor CreateReportErrorActor(DestinationTaskState state, DestinationTaskData data)
        {
            var childRef = _actorFactory.CreateActor<ReportErrorActor>(_context,"report-errors");
            // Passes the folder writer results together with RemoteRevisionNumber, so both must be
            // filled before this state.
            childRef.Tell(new ReportErrorActorMessages.ReportError(data.Configuration, data.RemoteRevisionNumber, data.UpdateDestinationFolderResults));

            return _destinationTaskActor.GoTo(state).Using(data);
        }

        private CreateActor CreateFetchLocalRevisionActor(DestinationTaskState state, DestinationTaskData data)
        {
            var childRef = _actorFactory.CreateActor<FetchLocalRevisionActor>(_context, "fetch-local-revision");
            childRef.Tell(new FetchLocalRevisionMessages.FetchLocalRevision(data.Configuration));

            return _destinationTaskActor.GoTo(state).Using(data);
        }

        private CreateActor CreateSendDesktopNotificationActor(DestinationTaskState state, DestinationTaskData data)
        {
            var childRef = _actorFactory.CreateActor<SendDesktopNotificationActor>(_context, [data.CancellationToken], "send-desktop-notification");
            // Uses the same folder writer results as the error report, taken from the shared data.
            childRef.Tell(new SendDesktopNotificationActorMessages.SendDesktopNotification(data.Configuration, data.UpdateDestinationFolderResults));

            return _destinationTaskActor.GoTo(state).Using(data);
        }

        private CreateActor CreateCleanUpActor(DestinationTaskState state, DestinationTaskData data)
        {
            var childRef = _actorFactory.CreateActor<CleanUpActor>(_context, "clean-up");
            // Only the configuration is sent, so this step depends on no earlier result in the
            // data.
            childRef.Tell(new CleanUpMessages.CleanUp(data.Configuration));

            return _destinationTaskActor.GoTo(state).Using(data);
        }

        private CreateActor CreateSynchronizeLocationActor(DestinationTaskState state, DestinationTaskData data)
        {
            var childRef = _actorFactory.CreateActor<SynchronizeLocationActor>(_context, [data.CancellationToken], "synchronize-location");
            childRef.Tell(new SynchronizeLocationMessages.SynchronizeLocation(data.Configuration));

            return _destinationTaskActor.GoTo(state).Using(data);
        }

        private CreateActor CreateRedownloadFailedBlobsActor(DestinationTaskState state, DestinationTaskData data)
        {
            var childRef = _actorFactory.CreateActor<RedownloadFailedBlobsActor>(_context, [data.CancellationToken], "redownload-failed-blobs");
            // Only this creator puts _context.Self into its message, giving the child an explicit
            // reference to the owning actor along with the stored error ids.
            childRef.Tell(new RedownloadFailedBlobsMessages.RedownloadFailedBlobs(data.Configuration, data.Errors, _context.Self));

            return _destinationTaskActor.GoTo(state).Using(data);
        }

        private CreateActor ReportingRevisionResolved(DestinationTaskState state, DestinationTaskData data)
        {
            var childRef = _actorFactory.CreateActor<ReportRevisionResolvedActor>(_context, [data.CancellationToken], "report-revision-resolved");
            // Sends DiffCount, which is 0 unless set, and the Errors array, which is default until
            // assigned.
            childRef.Tell(new ReportRevisionResolvedMessages.ReportRevisionResolved(data.Configuration, data.DiffCount, data.Errors));

            return _destinationTaskActor.GoTo(state).Using(data);
        }
    }

    /// <summary>
    /// Holds the state one destination task carries between steps. Configuration and
    /// CancellationToken are init-only, and every other property has a setter so steps can store
    /// their results in place.
    /// </summary>
    public sealed class DestinationTaskData
    {
        public required ISyncConfiguration Configuration { get; init; }
        /// <summary>
        /// Default (not empty) until assigned; ImmutableArray's IsDefault tells the two apart.
        /// </summary>
        public ImmutableArray<FolderStructureItem> FolderStructureItems { get; set; }

        public Guid RemoteDestinationId { get; set; }
        public long RemoteRevisionNumber { get; set; }
        public ImmutableArray<DownloadDiffInformation> RemoteDifferences { get; set; }

        public ImmutableArray<FolderStateWriterResult> UpdateDestinationFolderResults { get; set; }

        public long LocalRevisionNumber { get; set; }

        /// <summary>
        /// With the CancellationToken.None default, children given this token are never cancelled
        /// through it.
        /// </summary>
        public CancellationToken CancellationToken { get; init; } = CancellationToken.None;

        /// <summary>
        /// Starts as an empty queue of states for each new instance.
        /// </summary>
        public Queue<DestinationTaskState> States { get; set; } = new();
        public int DiffCount { get; set; }
        public ImmutableArray<Guid> Errors { get; set; }
    }
}
