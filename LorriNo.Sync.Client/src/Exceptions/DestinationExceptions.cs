/*
 * An exception for a failure to resolve a folder while a diff is applied. It carries the path, the
 * current and parent folders, a revision range and a flat copy of the diff. DiffInformation turns
 * an IStateDiff into plain properties that can be serialized.
 */
using LorriNo.DirectoryState.Common.Operations.Diff;
using System;
using System.Text.Json;

namespace LorriNo.Sync.Client.Exceptions;
public class ResolveFolderException : Exception
{
    public ResolveFolderException(string message, string path, string currentDir, string parent, IStateDiff stateDiff) : base(message) 
    {
        Path = path;
        Parent = parent;
        Current = currentDir;
        // A null diff leaves CurrentDiff null.
        CurrentDiff = DiffInformation.FromStateDiff(stateDiff);
    }

    public string Path { get; }
    public string Parent { get; }
    public string Current { get; }
    public long FromRevision { get; private set; }
    public long ToRevision { get; private set; }
    public DiffInformation CurrentDiff { get; }

    /// <summary>
    /// The revisions are not constructor arguments, so they are set afterwards; until then, both
    /// read 0.
    /// </summary>
    public void SetRevisions(in long fromRevision, in long toRevision)
    {
        this.FromRevision = fromRevision;
        this.ToRevision = toRevision;
    }
}

public class DiffInformation
{
    public static DiffInformation FromStateDiff(IStateDiff diff)
    {
        if (diff is null)
            return null;

        // ChangeType is stored as the enum's name text, and Size is 0 when the diff has no file
        // info.
        return new DiffInformation
        {
            FullPath = diff.Path.FullPath,
            ChangeType = diff.ChangeType.ToString(),
            IsFolder = diff.Path.IsFolder,
            Name = diff.Path.Name,
            Size = diff.FileInfo?.Size ?? 0
        };
    }

    public string Name { get; set; }

    public string FullPath { get; set; }

    public bool IsFolder { get; set; }

    public long Size { get; set; }
    public string ChangeType { get; set; }
}
