/*
 * Holds the pending diffs for one state id, with a flag, false by default, that marks the result
 * as unreadable.
 */
using LorriNo.DirectoryState.Common.Operations.Diff;
using System.Collections.Immutable;

namespace LorriNo.Sync.Client.Stores.Domain
{
    public sealed record PendingMetadataResult(Guid StateId, ImmutableArray<IStateDiff> Diffs, bool IsUnreadable = false);
}
