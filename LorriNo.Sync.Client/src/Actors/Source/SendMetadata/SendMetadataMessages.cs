/*
 * Immutable message records for sending metadata: a request carrying sync configuration, state
 * diffs and a state id, plus a success reply with a revision and a failure reply with an error
 * text.
 */
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Common;
using System.Collections.Immutable;

namespace LorriNo.Sync.Client.Actors.Source.SendMetadata;

public static class SendMetadataMessages
{
    public sealed record SendMetadata(
        ISyncConfiguration Configuration,
        ImmutableArray<IStateDiff> Differences,
        Guid StateId);
    
    public sealed record SendMetadataCompleted(
        long Revision);

    public sealed record SendMetadataFailed(
        string Error);
}
