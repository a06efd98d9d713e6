/*
 * Entity for a file or folder in a sync task's tree, with size, change time, hash, optional blob
 * store id, parent folder, owning task, two processing flags and its blob transfer states. Value
 * equality and hashing cover the identity and content fields but not the flags or the transfer
 * states.
 */
using System.Diagnostics.CodeAnalysis;

namespace LorriNo.Sync.Client.Infrastructure.Model;

public class SyncFile : IEquatable<SyncFile>
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public bool IsFolder { get; set; }

    public long Size { get; set; }

    public DateTimeOffset ChangedAt { get; set; }

    public string? Hash { get; set; }

    public Guid? BlobStoreFileId { get; set; }

    public SyncFolder? Parent { get; set; }

    public SyncTask? Task { get; set; }

    public bool Processed { get; set; }

    public bool CleanupProcessed { get; set; }

    public ICollection<BlobTransferState> BlobTransferStates { get; set; }

    public static bool operator ==(SyncFile lhs, SyncFile rhs)
    {
        if (object.ReferenceEquals(lhs, rhs))
            return true;
        if (lhs is null || rhs is null)
            return false;

        return lhs.Equals(rhs);
    }

    public static bool operator !=(SyncFile lhs,
      SyncFile rhs) => !(lhs == rhs);

    /// <summary>
    /// Processed, CleanupProcessed and BlobTransferStates take no part in equality, so flipping a
    /// processing flag does not make two otherwise identical files unequal; Parent and Task are
    /// compared with their own types' == operators.
    /// </summary>
    public bool Equals([AllowNull] SyncFile other)
    {
        return other is not null &&
            this.Id == other.Id &&
            this.Name == other.Name &&
            this.IsFolder == other.IsFolder &&
            this.Size == other.Size &&
            this.ChangedAt == other.ChangedAt &&
            this.Hash == other.Hash &&
            this.BlobStoreFileId == other.BlobStoreFileId &&
            this.Parent == other.Parent &&
            this.Task == other.Task;
    }

    public override bool Equals(object? obj) => Equals(obj as SyncFile);

    /// <summary>
    /// Hashes the fields that Equals compares, so files that compare equal also hash equal.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(Id);
        hashCode.Add(Name);
        hashCode.Add(IsFolder);
        hashCode.Add(Size);
        hashCode.Add(Size);
        hashCode.Add(ChangedAt);
        hashCode.Add(Hash);
        hashCode.Add(BlobStoreFileId);
        hashCode.Add(Parent);
        hashCode.Add(Task);
        return hashCode.ToHashCode();
    }
}
