/*
 * Entity describing one sync error in a task revision: the affected path and name, whether it is a
 * folder, a change type, details and a file error code. Equality is by value over every property,
 * so two reports loaded separately with identical fields compare equal.
 */
using LorriNo.Sync.Rest.v2;

namespace LorriNo.Sync.Client.Infrastructure.Model;

public sealed class SyncErrorReport : IEquatable<SyncErrorReport>
{
    public Guid Id { get; set; }

    public SyncTask Task { get; set; }

    public long Revision { get; set; }

    public string Path { get; set; }

    public string Name { get; set; }

    public bool IsFolder { get; set; }

    public int ChangeType { get; set; }

    public string Details { get; set; }

    public FileErrorCode FileErrorCode { get; set; }

    /// <summary>
    /// Identical references, including two nulls, are equal; exactly one null is unequal; otherwise
    /// the member-wise Equals decides.
    /// </summary>
    public static bool operator ==(SyncErrorReport lhs, SyncErrorReport rhs)
    {
        if (object.ReferenceEquals(lhs, rhs))
            return true;
        if (lhs is null || rhs is null)
            return false;

        return lhs.Equals(rhs);
    }

    public static bool operator !=(SyncErrorReport lhs,
      SyncErrorReport rhs) => !(lhs == rhs);

    public bool Equals(SyncErrorReport other)
    {
        return other is not null &&
            this.Id == other.Id &&
            this.Task == other.Task &&
            this.Revision == other.Revision &&
            this.Path == other.Path &&
            this.Name == other.Name &&
            this.IsFolder == other.IsFolder &&
            this.ChangeType == other.ChangeType &&
            this.Details == other.Details &&
            this.FileErrorCode == other.FileErrorCode;
    }

    public override bool Equals(object? obj) => Equals(obj as SyncErrorReport);

    /// <summary>
    /// FileErrorCode is left out of the hash, but equal reports still get equal hashes because
    /// Equals checks every field hashed here.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(Id);
        hashCode.Add(Task);
        hashCode.Add(Revision);
        hashCode.Add(Path);
        hashCode.Add(Name);
        hashCode.Add(IsFolder);
        hashCode.Add(ChangeType);
        hashCode.Add(Details);
        return hashCode.ToHashCode();
    }
}
