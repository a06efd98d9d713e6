/*
 * Groups immutable message records in one static class: a request carrying the sync configuration,
 * three records carrying a task id, a field-less record, and one pairing a state id with its
 * diffs.
 */
using System.Collections.Immutable;
using LorriNo.DirectoryState.Common;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.Source.AcquireSourceTaskStatus;

public static class AcquireSourceTaskStatusMessages
{
    public sealed record AcquireSourceTaskStatus(ISyncConfiguration Configuration);

    public sealed record MalwareScanPending(Guid TaskId);

    public sealed record OrphanedCommitPending(Guid TaskId);

    public sealed record NormalRun;

    public sealed record StatusCheckFailed(Guid TaskId);

    public sealed record PendingMetadataTransmit(Guid StateId, ImmutableArray<IStateDiff> Diffs);
}
