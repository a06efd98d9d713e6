/*
 * Reconciles a local destination folder with the stored destination state of one sync
 * configuration. On a SynchronizeLocation message the actor scans the folder against that state
 * and inverts each scanner diff so it says what the folder must undergo. It orders the diffs for
 * cleanup and hands each one to a handler that deletes a folder, deletes a file, creates a folder
 * or restores a file from the blob store. Restore failures that are not access, I/O or SMB errors
 * add blob ids to a list that goes back with the completion reply. A run is bounded to 60 minutes,
 * and the actor stops itself when it ends.
 */
using Akka.Actor;
using Akka.Event;
using Akka.Hosting;
using Autofac;
using LanvoTec.IO;
using LanvoTec.IO.FileSystem;
using LanvoTec.IO.FileSystem.Samba;
using LorriNo.DirectoryState.Common;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.FolderMonitor.FileSystem;
using LorriNo.FolderMonitor.Service;
using LorriNo.Sync.Client.Actors.ErrorReporting;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Common.Domain;
using LorriNo.Sync.Client.Infrastructure.Extensions;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;
using SMBLibrary;
using System.Collections.Immutable;
using Exception = System.Exception;
using IAsyncDisposable = System.IAsyncDisposable;

namespace LorriNo.Sync.Client.Actors.Destination.SynchronizeLocation;

/// <summary>
/// Each instance serves a single run, because the finally block of the handler stops the actor
/// after the first message. So the enriched logger and the _errors list are never carried over to
/// another run.
/// </summary>
public sealed class SynchronizeLocationActor : ReceiveActor
{
    private readonly IScannerServiceFactory _scannerServiceFactory;
    private readonly IStateStore _stateStore;
    private readonly IFileStore _fileStore;
    private readonly IFileSystemHelperFactoryResolver _systemHelperFactoryResolver;
    private readonly ILifetimeScope _lifetimeScope;
    private readonly IActorRef _errorReportingActor;
    private ILoggingAdapter _log = Context.GetLogger();
    /// <summary>
    /// Can be null when injected; HandleRestoreFile then resolves it from _lifetimeScope on its
    /// first restore and keeps it.
    /// </summary>
    private IRetrieveService _retrieveService;
    private readonly CancellationToken _parentToken;

    /// <summary>
    /// Blob store file ids of files whose restore failed with an unclassified exception; sent with
    /// SynchronizeLocationCompleted.
    /// </summary>
    private readonly List<Guid> _errors = [];

    public SynchronizeLocationActor(
        IScannerServiceFactory scannerServiceFactory,
        IStateStore stateStore,
        IFileStore fileStore,
        IFileSystemHelperFactoryResolver systemHelperFactoryResolver,
        ILifetimeScope lifetimeScope,
        IRetrieveService retrieveService,
        IActorRegistry actorRegistry,
        CancellationToken cancellationToken)
    {
        _scannerServiceFactory = scannerServiceFactory;
        _stateStore = stateStore;
        _fileStore = fileStore;
        _systemHelperFactoryResolver = systemHelperFactoryResolver;
        _lifetimeScope = lifetimeScope;
        _retrieveService = retrieveService;
        _errorReportingActor = actorRegistry.Get<ErrorReportingActor>();
        _parentToken = cancellationToken;

        // This is the only message handled; anything else is left unhandled by the ReceiveActor.
        ReceiveAsync<SynchronizeLocationMessages.SynchronizeLocation>(HandleSynchronizeLocation);
    }

    private async Task HandleSynchronizeLocation(SynchronizeLocationMessages.SynchronizeLocation message)
    {
        // Every later log line of this run carries the task id and the name, with "Unnamed" used
        // when the name is null.
        _log = Context.GetLogger()
            .WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");

        // Sender, Self and Context are read once here and used by every reply and by the final
        // Stop, so they all refer to the message that started this run.
        var originalSender = Sender;
        var self = Self;
        var context = Context;

        // The linked token cancels when the parent token does or after 60 minutes, whichever comes
        // first; the source is disposed when the method returns.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_parentToken);
        cts.CancelAfter(TimeSpan.FromMinutes(60));
        var cancellationToken = cts.Token;

        try
        {
            // Counts every diff received, including any whose change type no branch below acts on;
            // the total goes into the completion reply.
            var diffCount = 0;

            await foreach (var diff in GetDifferences(message.Configuration, cancellationToken).OrderForCleanup())
            {
                diffCount++;

                // The four conditions exclude one another, so each diff runs at most one handler;
                // handlers run one at a time in the cleanup order.
                if (diff.Path.IsFolder && diff.ChangeType == StateChange.Deleted)
                    await HandleDeleteFolder(message.Configuration, diff, cancellationToken);

                if (!diff.Path.IsFolder && diff.ChangeType == StateChange.Deleted)
                    await HandleDeleteFile(message.Configuration, diff, cancellationToken);

                if (diff.Path.IsFolder && diff.ChangeType == StateChange.Created)
                    await HandleAddFolder(message.Configuration, diff, cancellationToken);

                // Because && binds tighter than ||, any Changed diff enters this branch whether it
                // is a file or a folder, while Created applies only to files.
                if (!diff.Path.IsFolder && diff.ChangeType == StateChange.Created || diff.ChangeType == StateChange.Changed)
                {
                    _log.Info(
                        "File {Path} was changed at the local destination location. Last Changed Difference: {LastChangeDiff:g}, Size Difference: {SizeDiff:N0}",
                        diff.FileInfo.FullPath, diff.DiffDuration, diff.SizeDifference);

                    await HandleRestoreFile(message.Configuration, diff, cancellationToken);
                }
            }

            // Sent only after every diff has been handled; restore errors collected in _errors do
            // not turn the run into a failure.
            originalSender.Tell(new SynchronizeLocationMessages.SynchronizeLocationCompleted(diffCount,
                [.. _errors.ToArray()]));
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the 60-minute timeout is logged as an error, while parent
            // cancellation is not logged; both reply with the same failure message.
            if (!_parentToken.IsCancellationRequested)
            {
                _log.Error("SynchronizeLocation timed out after 60 minutes");
            }

            originalSender.Tell(new SynchronizeLocationMessages.SynchronizeLocationFailed(
                "Operation was cancelled"));
        }
        catch (Samba2Exception samba2Exception)
        {
            _log.Error(samba2Exception, "An error occurred while synchronizing the location {Location}",
                message.Configuration.FullPath());

            // Report to central aggregator
            var (taskErrorCode, errorType) =
                SambaTaskErrorMapper.Map(samba2Exception.Status, isSource: false);
            _errorReportingActor.Tell(
                new ErrorReportingMessages.ReportTaskError(
                    message.Configuration.TaskId,
                    IsSource: false,
                    taskErrorCode,
                    errorType,
                    samba2Exception.GetFormattedMessage(dumpErrorDetails: false),
                    samba2Exception.Message));

            originalSender.Tell(new SynchronizeLocationMessages.SynchronizeLocationFailed(
                samba2Exception.Message));
        }
        catch (Exception ex)
        {
            // Only the message is logged here, not the exception object, so the stack trace does
            // not reach the log.
            _log.Error(
                "An error occurred while synchronizing the location {Location}. Error: {ExceptionMessage}",
                message.Configuration.FullPath(), ex.Message);

            originalSender.Tell(new SynchronizeLocationMessages.SynchronizeLocationFailed(
                ex.Message));
        }
        finally
        {
            // Runs on success and on every failure path, so the actor always stops after one run.
            context.Stop(self);
        }
    }

    private async Task HandleRestoreFile(ISyncConfiguration configuration, IStateDiff diff,
        CancellationToken cancellationToken)
    {
        // FileInfo is used first; otherwise Path is used when it is a DefaultFileState; with
        // neither there is nothing to restore.
        var fileState = diff.FileInfo ?? diff.Path as DefaultFileState;

        if (fileState is null)
            return;

        // Each handler creates its own file system helper and disposes it in its finally block.
        var fileSystemHelper = _systemHelperFactoryResolver.Resolve(configuration).Create();

        try
        {
            var localDestinationPath = configuration.FullPath();

            var path = Path.Combine(localDestinationPath, fileState.FullPath);

            if(_retrieveService is null)
                _retrieveService = _lifetimeScope.Resolve<IRetrieveService>();

            // Supplies the blob id and modification time to restore; an exception here is outside
            // the inner try, so it fails the whole run instead of being recorded in _errors.
            var state = await _fileStore.GetFileFromPath(configuration.TaskId,
                StateType.DestinationState, fileState.FullPath);

            try
            {
                var result = false;

                _log.Info("Restoring file {Path} because it was changed at the local destination location",
                    fileState.FullPath);

                // The stream is closed before the timestamp is set, so writing has finished when
                // the modification time is applied.
                await using (var fileStream = await fileSystemHelper.WriteToFile(path, cancellationToken))
                {
                    result = await _retrieveService.RetrieveAsync(state.BlobStoreFileId!.Value,
                        fileStream, cancellationToken);
                }

                // The stored modification time is set only when retrieval reports success;
                // otherwise the file keeps whatever was written.
                if (result)
                    await fileSystemHelper.SetLastWriteTimeUtc(path, state.LastModificationTimeUtc,
                        cancellationToken);
            }
            catch (UnauthorizedAccessException uaEx)
            {
                // Access, SMB and I/O errors are only warnings: the run continues and the file is
                // not added to _errors.
                _log.Warning(
                    "Access denied while restoring the file {Path}. Check filesystem/share permissions. Error: {ExceptionMessage}",
                    fileState.FullPath, uaEx.Message);
            }
            catch (Samba2Exception sEx)
            {
                _log.Warning(
                    "SMB error ({Status}) while restoring the file {Path}. Error: {ExceptionMessage}",
                    sEx.Status, fileState.FullPath, sEx.Message);
            }
            catch (IOException ioEx)
            {
                _log.Warning(
                    "I/O error while restoring the file {Path}. Error: {ExceptionMessage}",
                    fileState.FullPath, ioEx.Message);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
            {
                _log.Error(
                    "An error occurred while restoring the file {Path}. Error: {ExceptionMessage}",
                    fileState.FullPath, ex.Message);

                if (state.BlobStoreFileId is not null)
                    _errors.Add(state.BlobStoreFileId.Value);
            }
        }
        finally
        {
            if (fileSystemHelper is not null) await fileSystemHelper.DisposeAsync();
        }
    }

    private async Task HandleAddFolder(ISyncConfiguration configuration, IStateDiff diff,
        CancellationToken cancellationToken)
    {
        var localDestinationPath = configuration.FullPath();

        var path = Path.Combine(localDestinationPath, diff.Path.FullPath);

        var fileSystemHelper = _systemHelperFactoryResolver.Resolve(configuration).Create();

        try
        {
            // Creating only when the folder is missing makes an already present folder a no-op.
            if (!await fileSystemHelper.DirectoryExists(path, cancellationToken))
            {
                _log.Info("Creating folder {Path}",
                    diff.Path.FullPath);
                await fileSystemHelper.CreateFolder(path, cancellationToken);
            }
        }
        finally
        {
            if (fileSystemHelper is not null) await fileSystemHelper.DisposeAsync();
        }
    }

    private async Task HandleDeleteFolder(ISyncConfiguration configuration, IStateDiff diff,
        CancellationToken cancellationToken)
    {
        var localDestinationPath = configuration.FullPath();

        var path = Path.Combine(localDestinationPath, diff.Path.FullPath);

        var fileSystemHelper = _systemHelperFactoryResolver.Resolve(configuration).Create();

        try
        {
            // The delete is recursive (true), so the folder's whole contents go with it; a folder
            // that is already gone is skipped.
            if (await fileSystemHelper.DirectoryExists(path, cancellationToken))
            {
                _log.Info(
                    "Deleting folder {Path} and all its content due to it not belonging to the sync state",
                    diff.Path.FullPath);

                await fileSystemHelper.DeleteFolder(path, true, cancellationToken);
            }
        }
        finally
        {
            if (fileSystemHelper is not null) await fileSystemHelper.DisposeAsync();
        }
    }

    private async Task HandleDeleteFile(ISyncConfiguration configuration, IStateDiff diff,
        CancellationToken cancellationToken)
    {
        var fileSystemHelper = _systemHelperFactoryResolver.Resolve(configuration).Create();

        try
        {
            var localDestinationPath = configuration.FullPath();

            // Unlike HandleRestoreFile, this path comes only from diff.FileInfo, with no fallback
            // to diff.Path.
            var path = Path.Combine(localDestinationPath, diff.FileInfo.FullPath);

            if (await fileSystemHelper.FileExists(path, cancellationToken))
            {
                _log.Info("Deleting file {Path} due to it not belonging to the sync state",
                    diff.FileInfo.FullPath);
                await fileSystemHelper.DeleteFile(path, cancellationToken);
            }
        }
        finally
        {
            if (fileSystemHelper is not null) await fileSystemHelper.DisposeAsync();
        }
    }

    private async IAsyncEnumerable<IStateDiff> GetDifferences(ISyncConfiguration configuration,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The stored destination state is the baseline that the scanner compares the folder
        // against.
        var destinationState =
            await _stateStore.GetCurrentState(configuration.TaskId, StateType.DestinationState).ConfigureAwait(false);

        var localDestinationPath = configuration.FullPath();
        var systemHelperFactory = _systemHelperFactoryResolver.Resolve(configuration);
        var scannerService =
            _scannerServiceFactory.SetDirectory(localDestinationPath, destinationState.State)
                .SetFileSystemHelperFactory(systemHelperFactory).Build();

        // The scanner diffs from the stored state to the folder; the folder must undergo the
        // reverse: what it lacks is created, what the state lacks is deleted.
        foreach (var item in await scannerService.ExecuteAsync(cancellationToken))
        {
            // Changed diffs pass through unchanged. Example: a file present in the folder but not
            // in the state is reported Created and becomes Deleted, so it is removed. A file in
            // the state but missing from the folder is reported Deleted and becomes Created, so it
            // is restored. Its duration and size difference are negated, turning 200 into -200.
            yield return item.ChangeType == StateChange.Changed
                ? item
                : new StateDiff(item.ChangeType == StateChange.Created ? StateChange.Deleted : StateChange.Created,
                    item.Path, item.FileInfo, -item.DiffDuration, -item.SizeDifference);
        }
    }
}
