/*
 * Answers one request with the task's mapping of relative paths to blob store file ids, read from
 * the local file store. The read is bounded by a 30-second timeout that is linked to the token
 * given at construction. Each key and value pair becomes one FolderStructureItem in the reply. On
 * any outcome the actor replies once and stops itself.
 */
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Stores;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace LorriNo.Sync.Client.Actors.Destination.FetchFolderStructure;

/// <summary>
/// Actor responsible for fetching the full folder structure (relative path to blob store file ID mappings)
/// for a given configuration from the local file store.
/// Operates only on local persisted data — no network or filesystem calls.
/// </summary>
public sealed class FetchFolderStructureActor : ReceiveActor
{
    private readonly IFileStore _fileStore;
    /// <summary>
    /// The token given at construction. It ends the read early when its owner cancels, and lets the
    /// cancellation handler tell that case apart from the local timeout.
    /// </summary>
    private readonly CancellationToken _parentToken;
    private ILoggingAdapter _log = Logging.GetLogger(Context);

    public FetchFolderStructureActor(IFileStore fileStore, CancellationToken cancellationToken)
    {
        _fileStore = fileStore;
        _parentToken = cancellationToken;

        ReceiveAsync<FetchFolderStructureMessages.FetchFolderStructure>(HandleFetchFolderStructure);
    }

    private async Task HandleFetchFolderStructure(FetchFolderStructureMessages.FetchFolderStructure message)
    {
        _log = Logging.GetLogger(Context)
            .WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");

        var replyTo = Sender;
        var self = Self;
        var context = Context;

        try
        {
            // The linked source cancels when either the parent token fires or 30 seconds pass.
            // Disposing it at the end of the try block releases its timer.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_parentToken);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            var token = cts.Token;

            var idPathDictionary = await _fileStore.GetFilePathAndBlobStoreId(message.Configuration.TaskId, token);

            var folderStructureItems = idPathDictionary
                .Select(static i => new FolderStructureItem(i.Key, i.Value));

            // ToArray creates a fresh array, and AsImmutableArray wraps that array directly, so
            // nothing else holds a reference that could change the contents.
            replyTo.Tell(new FetchFolderStructureMessages.FetchFolderStructureComplete(ImmutableCollectionsMarshal.AsImmutableArray(folderStructureItems.ToArray())));
        }
        catch (OperationCanceledException)
        {
            // The parent token is still not cancelled only when the 30-second timer caused the
            // cancellation. Only that case is logged, but both cases send the same failure reply.
            if (!_parentToken.IsCancellationRequested)
            {
                _log.Error("FetchFolderStructure timed out after 30 seconds");
            }
            replyTo.Tell(new FetchFolderStructureMessages.FetchFolderStructureFailed("Operation was cancelled"));
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error while fetching folder structure");
            replyTo.Tell(new FetchFolderStructureMessages.FetchFolderStructureFailed(ex.Message));
        }
        finally
        {
            context.Stop(self);
        }
    }
}
