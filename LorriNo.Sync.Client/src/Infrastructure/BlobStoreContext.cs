using LorriNo.Sync.Client.Infrastructure.SqliteTableModel.BlobStore;
using Microsoft.EntityFrameworkCore;

namespace LorriNo.Sync.Client.Infrastructure;

/// <summary>
/// The blob store tables the cleanup works on, one SQLite file per <see cref="SyncContextNames"/>.
/// </summary>
public class BlobStoreContext(DbContextOptions<BlobStoreContext> options) : DbContext(options)
{
    public DbSet<BlobStoreCurrentFileSqliteTableModel> BlobStoreCurrentFile { get; set; } = default!;
    public DbSet<BlobStoreFileSqliteTableModel> BlobStoreFile { get; set; } = default!;
    public DbSet<BlobChunkRefCountSqliteTableModel> BlobChunkRefCount { get; set; } = default!;
}
