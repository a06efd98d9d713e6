namespace LorriNo.DirectoryState.Common.Operations.Diff;

/// <summary>
/// Tree diff of two directory states, matching entries by name folder by folder. In each folder
/// deletions come first (a folder's content before the folder), then changed and created files,
/// then subfolders (a created folder before its content); so a file replaced by a folder of the
/// same name is deleted before the folder is created.
/// </summary>
public static class StateDiffer
{
    public static IEnumerable<IStateDiff> Diff(IDirectoryState from, IDirectoryState to)
    {
        var fromFiles = ByName(from.Files);
        var toFiles = ByName(to.Files);
        var fromFolders = ByName(from.Directories);
        var toFolders = ByName(to.Directories);

        foreach (var file in fromFiles.Values.Where(f => !toFiles.ContainsKey(f.Name)))
        {
            yield return new StateDiff(StateChange.Deleted, file, file, TimeSpan.Zero, -file.Size);
        }

        foreach (var folder in fromFolders.Values.Where(f => !toFolders.ContainsKey(f.Name)))
        {
            foreach (var diff in All(folder, StateChange.Deleted))
            {
                yield return diff;
            }
        }

        foreach (var file in toFiles.Values)
        {
            if (!fromFiles.TryGetValue(file.Name, out var old))
            {
                yield return new StateDiff(StateChange.Created, file, file, TimeSpan.Zero, file.Size);
            }
            else if (old.Size != file.Size || old.LastModificationTimeUtc != file.LastModificationTimeUtc)
            {
                yield return new StateDiff(StateChange.Changed, file, file,
                    file.LastModificationTimeUtc - old.LastModificationTimeUtc, file.Size - old.Size);
            }
        }

        foreach (var folder in toFolders.Values)
        {
            var diffs = fromFolders.TryGetValue(folder.Name, out var old)
                ? Diff(old, folder)
                : All(folder, StateChange.Created);
            foreach (var diff in diffs)
            {
                yield return diff;
            }
        }
    }

    /// <summary>
    /// A whole folder created (folder first) or deleted (folder last).
    /// </summary>
    private static IEnumerable<IStateDiff> All(IDirectoryState folder, StateChange change)
    {
        if (change == StateChange.Created)
        {
            yield return new StateDiff(change, folder, null, TimeSpan.Zero, 0);
        }

        foreach (var file in folder.Files)
        {
            yield return new StateDiff(change, file, file, TimeSpan.Zero, change == StateChange.Created ? file.Size : -file.Size);
        }

        foreach (var diff in folder.Directories.SelectMany(d => All(d, change)))
        {
            yield return diff;
        }

        if (change == StateChange.Deleted)
        {
            yield return new StateDiff(change, folder, null, TimeSpan.Zero, 0);
        }
    }

    private static Dictionary<string, T> ByName<T>(IEnumerable<T> items) where T : IPath
    {
        var result = new Dictionary<string, T>();
        foreach (var item in items)
        {
            result.TryAdd(item.Name, item);
        }

        return result;
    }
}
