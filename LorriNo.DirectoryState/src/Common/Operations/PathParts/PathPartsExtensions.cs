namespace LorriNo.DirectoryState.Common.Operations.PathParts;

public static class PathPartsExtensions
{
    /// <summary>
    /// The folders from the top (below the root) down to the path's own folder: the path itself
    /// when it is a folder, its parent when it is a file. Empty for the root and its files.
    /// </summary>
    public static IEnumerable<IPath> PathParts(this IPath path)
    {
        var parts = new Stack<IPath>();
        for (var part = path.IsFolder ? path : path.Parent; part?.Parent != null; part = part.Parent)
        {
            parts.Push(part);
        }

        return parts;
    }
}
