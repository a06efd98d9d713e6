using LorriNo.DirectoryState.Common.Operations.Diff;

namespace LorriNo.Sync.Client.Infrastructure.Extensions;

public static class IStateDiffExtensions
{
    /// <summary>
    /// We must ensure that all remove statements are last, in order to avoid removing an folder before moving all content into it first.
    /// </summary>
    public static async IAsyncEnumerable<IStateDiff> OrderForCleanup(this IAsyncEnumerable<IStateDiff> states)
    {
        // Removals are held back and replayed after every other change, so a folder is never
        // removed before its content has been moved out.
        var removeTasks = new List<IStateDiff>();
        await foreach (var diff in states)
        {
            switch (diff.ChangeType)
            {
                case StateChange.Deleted:
                    removeTasks.Add(diff);
                    break;
                default:
                    yield return diff;
                    break;
            }
        }

        // Deferred removals keep their original relative order.
        foreach (var removeTask in removeTasks)
        {
            yield return removeTask;
        }
    }
}
