
namespace LorriNo.Sync.Client.Actors.Destination;

/// <summary>
/// Messages for the Destination task supervisor actor.
/// </summary>
public static class DestinationTaskSupervisorMessages
{
    /// <summary>
    /// Signal that an update is available for a task.
    /// Sent by API endpoints when task status changes (e.g., paused).
    /// </summary>
    public sealed record SignalUpdateAvailable(Guid TaskId);
}
