/*
 * Records for committing a transfer diff: a request keyed by a task id, plus empty-success and
 * error-text failure replies.
 */
namespace LorriNo.Sync.Client.Actors.Source.CommitTransferDiff;

public static class CommitTransferDiffMessages
{
	public sealed record Commit(Guid TaskId);

	public sealed record CommitTransferDiffCompleted;

	public sealed record CommitTransferDiffFailed(string Error);
}
