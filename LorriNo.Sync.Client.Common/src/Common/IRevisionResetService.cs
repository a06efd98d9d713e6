namespace LorriNo.Sync.Client.Common;

public interface IRevisionResetService
{
    /// <summary>
    /// Drops the task's local upload state so the next source run starts over from the server's state.
    /// </summary>
    Task CleanupLocalState(Guid taskId, CancellationToken cancellationToken);

    /// <summary>
    /// Cancels the task's version on the server and cleans up; false when the version could not be cancelled.
    /// </summary>
    Task<bool> CancelVersionAndCleanup(Guid taskId, CancellationToken cancellationToken);
}
