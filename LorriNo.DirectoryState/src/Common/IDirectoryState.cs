using LorriNo.DirectoryState.Common.Operations.Diff;

namespace LorriNo.DirectoryState.Common;

/// <summary>
/// A folder tree: the files and subfolders of one folder.
/// </summary>
public interface IDirectoryState : IPath
{
    IEnumerable<IExistingFileState> Files { get; }
    IEnumerable<IDirectoryState> Directories { get; }

    /// <summary>
    /// The changes that turn this state into <paramref name="other"/>.
    /// </summary>
    IEnumerable<IStateDiff> Diff(IDirectoryState other);
}
