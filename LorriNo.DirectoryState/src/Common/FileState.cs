namespace LorriNo.DirectoryState.Common;

/// <summary>
/// A file in a folder; a file made without a folder gets one when it is added to an EditableDirectoryState.
/// </summary>
public abstract class FileState : IPath
{
    protected FileState(string name, IDirectoryState folder)
    {
        Name = name;
        Parent = folder;
    }

    public string Name { get; }
    public IDirectoryState Parent { get; internal set; }
    public bool IsFolder => false;
    public string FullPath => Parent == null ? Name : Path.Combine(Parent.FullPath, Name);
}
