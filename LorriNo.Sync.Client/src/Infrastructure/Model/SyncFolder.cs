/*
 * Represents one folder of a sync task's stored tree and rebuilds a directory state from it.
 * BuildState walks depth first, adding this folder's files and then recursing into each child
 * folder's own state object. Equality compares id, name, parent, task and the child folder and
 * file sets, relying on SyncTask and SyncFile equality for those members.
 */
using LorriNo.DirectoryState.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorriNo.Sync.Client.Infrastructure.Model;

public class SyncFolder : IEquatable<SyncFolder>
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public SyncFolder? Parent { get; set; }
    public SyncTask? SyncTask { get; set; }

    /// <summary>
    /// Files are added before subfolders. A folder whose Files and Folders were never loaded adds
    /// nothing, because both start as empty lists.
    /// </summary>
    public void BuildState(EditableDirectoryState directoryState)
    {
        if (directoryState == null)
        {
            throw new ArgumentNullException(nameof(directoryState));
        }

        foreach (var file in Files)
        {
            directoryState.AddOrUpdateFile(
                new Common.Domain.DefaultFileState(file.Name)
                {
                    Size = file.Size,
                    BlobStoreFileId = file.BlobStoreFileId,
                    LastModificationTimeUtc = file.ChangedAt.UtcDateTime,
                    Hash = file.Hash
                });
        }

        foreach (var folder in Folders)
        {
            // The returned child state receives the subfolder's contents, so the rebuilt state
            // nests exactly as the stored tree does.
            var childState = directoryState.AddOrUpdateFolder(folder.Name);
            folder.BuildState(childState);
        }
    }

    public static bool operator ==(SyncFolder lhs, SyncFolder rhs)
    {
        if (ReferenceEquals(lhs, rhs))
        {
            return true;
        }

        if (lhs is null || rhs is null)
        {
            return false;
        }

        return lhs.Equals(rhs);
    }

    public static bool operator !=(SyncFolder lhs, SyncFolder rhs)
    {
        return !(lhs == rhs);
    }

    public bool Equals(SyncFolder? other)
    {
        if (other is null)
        {
            return false;
        }
        return Id.Equals(other.Id)
               && Name == other.Name
               && Parent == other.Parent
               && SyncTask == other.SyncTask
               && Folders.Count == other.Folders.Count
               && !Folders.Except(other.Folders).Any()
               && Files.Count == other.Files.Count
               && !Files.Except(other.Files).Any();
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;

        return ReferenceEquals(this, obj) || (obj is SyncFolder other && Equals(other));
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Id, Name, Parent, SyncTask, Folders, Files);
    }

    /// <summary>
    /// Direct child folders, filled through the Parent relationship configured in
    /// SyncFolderTypeConfiguration.
    /// </summary>
    public ICollection<SyncFolder> Folders { get; set; } = new List<SyncFolder>();
    public ICollection<SyncFile> Files { get; set; } = new List<SyncFile>();
}
