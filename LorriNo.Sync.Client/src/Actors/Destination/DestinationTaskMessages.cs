namespace LorriNo.Sync.Client.Actors.Destination;

/// <summary>
/// Messages for the Destination task coordinator actor.
/// </summary>
public static class DestinationTaskMessages
{
    /// <summary>
    /// Message to run the sync. Followed by 
    /// adding files to the primary file list and afterwards executed.
    /// The file list order is decided by the coordinator actor and  classification service
    /// </summary>
    public sealed record Run;
}
