namespace LorriNo.DirectoryState.Common;

/// <summary>
/// A directory state built in memory, e.g. from stored or downloaded state.
/// </summary>
public class EditableDirectoryState : DirectoryState
{
    public EditableDirectoryState()
    {
    }

    private EditableDirectoryState(string name, IDirectoryState parent)
    {
        _name = name;
        _parent = parent;
    }

    /// <summary>
    /// Puts the file in this folder, replacing a file of the same name.
    /// </summary>
    public void AddOrUpdateFile<T>(T file) where T : FileState, IExistingFileState
    {
        file.Parent = this;
        var index = _files.FindIndex(f => f.Name == file.Name);
        if (index < 0)
        {
            _files.Add(file);
        }
        else
        {
            _files[index] = file;
        }
    }

    /// <summary>
    /// Returns the subfolder of that name, adding it when missing.
    /// </summary>
    public EditableDirectoryState AddOrUpdateFolder(string name)
    {
        var folder = _directories.OfType<EditableDirectoryState>().FirstOrDefault(d => d.Name == name);
        if (folder == null)
        {
            folder = new EditableDirectoryState(name, this);
            _directories.Add(folder);
        }

        return folder;
    }
}
