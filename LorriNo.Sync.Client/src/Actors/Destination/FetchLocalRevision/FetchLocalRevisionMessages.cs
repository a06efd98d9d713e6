/*
 * Record messages for fetching the local revision: completion returns the revision, the local
 * destination id and a directory-state diff, while failure returns an error text.
 */
namespace LorriNo.Sync.Client.Actors.Destination.FetchLocalRevision;

using LorriNo.DirectoryState.Common;
using LorriNo.Sync.Client.Common;

public static class FetchLocalRevisionMessages
{
    public sealed record FetchLocalRevision(ISyncConfiguration Configuration);
    public sealed record FetchLocalRevisionComplete(long LocalRevision, Guid LocalDestinationId, IDirectoryState StateDiff);
    public sealed record FetchLocalRevisionFailed(string Error);
}
