/*
 * Loads the stored remote diff set and its revision information for one task, with a 30-second
 * timeout linked to the parent token. If any entry that is not a deletion has an empty
 * BlobStoreFileId, it clears the stored diffs, sets the destination state to Completed and replies
 * with a failure. Otherwise it replies with the revision, the destination id and the diffs. The
 * actor stops after one message.
 */
using Akka.Actor;
using Akka.Event;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Stores;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace LorriNo.Sync.Client.Actors.Destination.LoadDiff;

/// <summary>
/// Actor responsible for loading the recorded remote diff set from the local stores.
/// Operates only on local persisted data — no network or filesystem calls.
/// </summary>
public sealed class LoadDiffActor : ReceiveActor
{
    private readonly IRemoteDiffStore _remoteDiffStore;
    private readonly IRemoteDiffInformationStore _remoteDiffInformationStore;
    private readonly IDestinationTaskStatusStore _destinationTaskStatusStore;
    private readonly CancellationToken _parentToken;
    private ILoggingAdapter _log = Logging.GetLogger(Context);

    public LoadDiffActor(
        IRemoteDiffStore remoteDiffStore,
        IRemoteDiffInformationStore remoteDiffInformationStore,
        IDestinationTaskStatusStore destinationTaskStatusStore,
        CancellationToken cancellationToken)
    {
        _remoteDiffStore = remoteDiffStore;
        _remoteDiffInformationStore = remoteDiffInformationStore;
        _destinationTaskStatusStore = destinationTaskStatusStore;
        _parentToken = cancellationToken;

        ReceiveAsync<LoadDiffActorMessages.LoadDiff>(HandleLoadDiff);
    }

    private async Task HandleLoadDiff(LoadDiffActorMessages.LoadDiff message)
    {
        _log = Logging.GetLogger(Context)
            .WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");

        var replyTo = Sender;
        var self = Self;
        var context = Context;

        try
        {
            // Cancels on parent cancellation or after 30 seconds, whichever comes first. Only the
            // diff enumeration below receives this token.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_parentToken);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            var token = cts.Token;

            // The asynchronous diff stream is read fully into a list first, because the check
            // below and the reply both need all of the entries.
            var diffs = await _remoteDiffStore.LoadDiff(message.Configuration.TaskId).ToListAsync(token);

            // If the diff is missing the BlobStoreFileId, clear it and reset to Failed
            // so that on the next task run the server downloader provides a fresh diff with the field set.
            if (diffs.Any(x => x.FileInfo?.BlobStoreFileId == Guid.Empty && x.ChangeType != StateChange.Deleted))
            {
                _log.Info("Diff does not contain the new BlobStoreFileId. Cleared it so the next run downloads updated diffs.");
                await _remoteDiffStore.ClearDiffForTask(message.Configuration.TaskId);
                await _destinationTaskStatusStore.SetState(message.Configuration.TaskId,
                    Stores.Domain.StateType.DestinationState, DestinationState.Completed);
                replyTo.Tell(new LoadDiffActorMessages.LoadDiffFailed("Diff does not contain the new BlobStoreFileId. Cleared it so the next run downloads updated diffs."));
                return;
            }

            // Loaded only after the diff check passes, so a rejected diff set never reads the
            // revision information.
            var (revision, destinationId) = await _remoteDiffInformationStore.LoadDiffInformation(message.Configuration.TaskId);

            // ToArray copies the list into a new array, which is then wrapped directly as the
            // immutable reply payload.
            replyTo.Tell(new LoadDiffActorMessages.LoadDiffCompleted(revision, destinationId, ImmutableCollectionsMarshal.AsImmutableArray(diffs.ToArray())));
        }
        catch (OperationCanceledException)
        {
            // A timeout is logged only when the parent token is not cancelled. The same failure
            // message is sent in both cases.
            if (!_parentToken.IsCancellationRequested)
            {
                _log.Error("LoadDiff timed out after 30 seconds");
            }
            replyTo.Tell(new LoadDiffActorMessages.LoadDiffFailed("Operation was cancelled"));
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error while loading diff");
            replyTo.Tell(new LoadDiffActorMessages.LoadDiffFailed(ex.Message));
        }
        finally
        {
            context.Stop(self);
        }
    }
}
