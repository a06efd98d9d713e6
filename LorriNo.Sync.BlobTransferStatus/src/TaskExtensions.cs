using System;
using System.Threading.Tasks;

namespace LorriNo.Sync.BlobTransferStatus;

/// <summary>
/// Fire-and-forget helpers that still observe a task's exception so it does not surface as
/// unobserved.
/// </summary>
public static class TaskExtensions
{
	public static void Forget(this Task task)
	{
		// A task already completed successfully needs no continuation, so no wrapper task is
		// allocated for it.
		if (!task.IsCompleted || task.IsFaulted)
		{
			_ = ForgetAwaited(task);
		}
	}

	public static void Forget(this ValueTask task)
	{
		// A ValueTask must be consumed at most once, so it is only awaited here and never read
		// again by the caller.
		if (!task.IsCompleted || task.IsFaulted)
		{
			_ = ForgetAwaited(task);
		}
	}

	// Allocate a task only if we intend to observe an exception.
	internal static async Task ForgetAwaited(Task task)
	{
		try
		{
			await task.ConfigureAwait(false);
		}
		// No need to rethrow.
		catch
		{
		}
	}

	internal static async Task ForgetAwaited(ValueTask task)
	{
		try
		{
			await task.ConfigureAwait(false);
		}
		// No need to rethrow.
		catch
		{
		}
	}
}
