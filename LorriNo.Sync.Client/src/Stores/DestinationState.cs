namespace LorriNo.Sync.Client.Stores;

/// <summary>
/// Where a destination task's next run starts. The writers name the step that was reached, the
/// task actor the run that follows it: a finished or reset run (Idle, Completed) leads to a fresh
/// sync, a stored remote diff (CheckingLocally) to a resumed one. A task never run is Unknown.
/// </summary>
public enum DestinationState
{
    Unknown = 0,
    NotStarted = Unknown,
    FreshSync = 1,
    ResumeSync = 2,
    RetrySync = 3,
    Idle = FreshSync,
    Completed = FreshSync,
    CheckingLocally = ResumeSync
}
