using System.Collections.Immutable;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;

namespace LorriNo.Sync.Client.Actors.Destination.UpdateRemoteState;

#region Messages
    /// <summary>
    /// Messages for recording a new remote revision; a request is answered by either the completed
    /// or the failed reply, the latter carrying only error text.
    /// </summary>
    public static class UpdateRemoteStateMessages {
	public sealed record UpdateRemoteState(ISyncConfiguration Configuration, long RemoteRevision, Guid RemoteDestinationId, ImmutableArray<DownloadDiffInformation> Diffs);
    public sealed record UpdateRemoteStateCompleted();
    public sealed record UpdateRemoteStateFailed(string Error);
    }
#endregion Messages
