namespace LorriNo.Sync.Client.Common;

public static class FileUtils
{
    /// <summary>
    /// The folder part of a file's full path, without the file's name and the separator before it.
    /// </summary>
    public static string GetPathFromFullPath(string fullPath, string name) =>
        fullPath is not null && name is not null && fullPath.EndsWith(name, StringComparison.Ordinal)
            ? fullPath[..^name.Length].TrimEnd('/', '\\')
            : fullPath;
}
