namespace LorriNo.DirectoryState.Common.Operations.Diff;

/// <summary>
/// One change of a file or folder. FileInfo is the file (the new one, or the deleted one), null for
/// folders; DiffDuration and SizeDifference are new minus old modification time and size.
/// </summary>
public interface IStateDiff
{
    StateChange ChangeType { get; }
    IPath Path { get; }
    IExistingFileState FileInfo { get; }
    TimeSpan DiffDuration { get; }
    long SizeDifference { get; }
}

public sealed record StateDiff(StateChange ChangeType, IPath Path, IExistingFileState FileInfo, TimeSpan DiffDuration, long SizeDifference) : IStateDiff;
