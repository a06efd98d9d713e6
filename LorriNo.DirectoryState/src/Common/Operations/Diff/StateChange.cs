namespace LorriNo.DirectoryState.Common.Operations.Diff;

/// <summary>
/// Kept by name (RemoteDiff) and by number (SyncErrorReport): do not rename or reorder.
/// </summary>
public enum StateChange
{
    Created = 0,
    Changed = 1,
    Deleted = 2
}
