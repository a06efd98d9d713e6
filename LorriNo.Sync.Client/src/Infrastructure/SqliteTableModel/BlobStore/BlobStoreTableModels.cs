using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LorriNo.Sync.Client.Infrastructure.SqliteTableModel.BlobStore;

[Table("BlobStoreCurrentFile")]
public class BlobStoreCurrentFileSqliteTableModel
{
    [Key]
    public Guid Id { get; set; }
    public Guid BlobStoreFileId { get; set; }
    public Guid? CurrentReferencedTargetKey { get; set; }
    public DateTime LastChecked { get; set; }
}

[Table("BlobStoreFile")]
public class BlobStoreFileSqliteTableModel
{
    [Key]
    public Guid Id { get; set; }
}

/// <summary>
/// A chunk row of the blob store's database: its container file, reference count and the time the
/// count fell to zero.
/// </summary>
[Table("Blob")]
public class BlobChunkRefCountSqliteTableModel
{
    [Key]
    public string Key { get; set; } = default!;
    [Column("PartialPathToContainer")]
    public string ChunkFile { get; set; } = default!;
    public int RefCount { get; set; }
    [Column("DeleteTime")]
    public DateTime? LastCheckedForCleanup { get; set; }
}
