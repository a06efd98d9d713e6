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

[Table("BlobChunkRefCount")]
public class BlobChunkRefCountSqliteTableModel
{
    [Key]
    public string Key { get; set; } = default!;
    public string ChunkFile { get; set; } = default!;
    public int RefCount { get; set; }
    public DateTime LastCheckedForCleanup { get; set; }
}
