/*
 * The batch download request carries the configuration, a remote destination id and an immutable
 * array of remote differences; neither outcome record carries data, so a failure has no error
 * text.
 */
using System.Collections.Immutable;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;

namespace LorriNo.Sync.Client.Actors.Destination.DownloadBlobs;

public static class DownloadBlobsMessages
{
    public sealed record DownloadBlobs(
        ISyncConfiguration Configuration,
        Guid RemoteDestinationId,
        ImmutableArray<DownloadDiffInformation> RemoteDifferences);

    public sealed record DownloadBlobsComplete();
    public sealed record DownloadBlobsFailed();
}
