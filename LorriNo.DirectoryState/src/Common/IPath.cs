namespace LorriNo.DirectoryState.Common;

/// <summary>
/// A file or folder in a directory state. FullPath is relative to the root state, whose Parent is null.
/// </summary>
public interface IPath
{
    string Name { get; }
    string FullPath { get; }
    bool IsFolder { get; }
    IDirectoryState Parent { get; }
}
