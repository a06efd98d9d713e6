using LorriNo.DirectoryState.Common.Operations.Diff;

namespace LorriNo.DirectoryState.Common;

/// <summary>
/// Base of the directory states; subclasses fill the protected fields.
/// </summary>
public abstract class DirectoryState : IDirectoryState
{
    protected string _name = "";
    protected IDirectoryState _parent;
    protected readonly List<IExistingFileState> _files = new();
    protected readonly List<IDirectoryState> _directories = new();

    public string Name => _name;
    public IDirectoryState Parent => _parent;
    public bool IsFolder => true;
    public string FullPath => _parent == null ? _name : Path.Combine(_parent.FullPath, _name);
    public IEnumerable<IExistingFileState> Files => _files;
    public IEnumerable<IDirectoryState> Directories => _directories;

    public IEnumerable<IStateDiff> Diff(IDirectoryState other) => StateDiffer.Diff(this, other);
}
