/*
 * Record messages for downloading remote state: a request with a configuration and a revision,
 * answered by either a completion or a failure.
 */
namespace LorriNo.Sync.Client.Actors.Destination.DownloadRemoteState;

using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;
using System.Collections.Immutable;

public static class DownloadRemoteStateMessages
{
    public sealed record DownloadRemoteState(ISyncConfiguration Configuration, long Revision);
    /// <summary>
    /// ImmutableArray keeps the received differences from being changed.
    /// </summary>
    public sealed record DownloadRemoteStateComplete(ImmutableArray<DownloadDiffInformation> RemoteDifferences, Guid RemoteDestinationId, long RemoteRevisionNumber);
    public sealed record DownloadRemoteStateFailed(string Error);
}
