/*
 * Records for diff creation: a request carrying the sync configuration, and replies with the
 * differences and state id or an error.
 */
using System.Collections.Immutable;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.Source.CreateDiff;

public static class CreateDiffMessages
{
	public sealed record CreateDiff(ISyncConfiguration Configuration);

	public sealed record CreateDiffCompleted(
		ImmutableArray<IStateDiff> Differences, 
		Guid    StateId);

	public sealed record CreateDiffFailed(string Error);
}
