/*
 * Immutable messages for loading a remote diff: a request carrying the sync configuration, and
 * either a completion or a failure with error text.
 */
using System;
using Akka.Actor;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;
using System.Collections.Immutable;

namespace LorriNo.Sync.Client.Actors.Destination.LoadDiff;

public static class LoadDiffActorMessages
{
    public sealed record LoadDiff(ISyncConfiguration Configuration);
    /// <summary>
    /// Record equality compares fields by value, but ImmutableArray equality compares the
    /// underlying array reference, so completions with equal contents can compare unequal.
    /// </summary>
    public sealed record LoadDiffCompleted(long RemoteRevisionNumber, Guid RemoteDestinationId, ImmutableArray<DownloadDiffInformation> RemoteDifferences);
    public sealed record LoadDiffFailed(string Error);
}
