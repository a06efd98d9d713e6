namespace LorriNo.Sync.Client.Stores.Domain;

/// <summary>
/// The task type of the current synchronization task.
/// Source: The task synchronizes from the local machine to the remote server.
/// Destination: The task synchronizes from the remote server to the local machine.
/// </summary>
public enum TaskType
{
    /// <summary>
    /// Zero is Unknown, so an uninitialised task type is never taken for Source or Destination.
    /// </summary>
    Unknown = 0,
    Source = 1,
    Destination = 2,
}
