namespace LorriNo.Sync.Client.Actors;

public enum RunStatus
{
    Uninitialized,
    Running,
    Paused,
    Suspended,
    Stopped,
    Failed
}
