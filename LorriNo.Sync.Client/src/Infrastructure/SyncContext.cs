/*
 * EF Core context over the client's SQLite database that exposes the sync entities and applies the
 * entity configurations found in this assembly. Every save, sync or async, goes through one
 * process-wide semaphore, so only one context writes at a time whatever instance performs the
 * save. A context can carry a table-name lookup given at construction. A design-time factory and a
 * WAL setup routine use the same connection string.
 */
using LorriNo.Sync.Client.Infrastructure.Model;
using LorriNo.Sync.Client.Stores.Domain;
using LorriNo.Sync.Rest.v2;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace LorriNo.Sync.Client.Infrastructure;

public class SyncContext : DbContext
{
    private readonly ILoggerFactory _loggerFactory;

    public SyncContext(DbContextOptions options, ILoggerFactory loggerFactory) : base(options)
    {
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Copies the supplied pairs into TempTableNames; null is treated as empty, and a repeated key
    /// makes Dictionary.Add throw.
    /// </summary>
    public SyncContext(DbContextOptions options, ILoggerFactory loggerFactory, IEnumerable<KeyValuePair<string, string>> keysAndValues) : base(options)
    {
        _loggerFactory = loggerFactory;
        foreach (var (key, value) in keysAndValues ?? Enumerable.Empty<KeyValuePair<string, string>>())
        {
            TempTableNames.Add(key, value);
        }
    }

    public DbSet<SyncTask> SyncTasks { get; set; } = default!;
    public DbSet<SyncFolder> SyncFolders { get; set; } = default!;
    public DbSet<SyncFile> Files { get; set; } = default!;
    public DbSet<BlobTransferState> BlobTransferStates { get; set; } = default!;
    public DbSet<BlobTransferJob> BlobTransferJobs { get; set; } = default!;
    public DbSet<BlobTransferFile> BlobTransferFiles { get; set; } = default!;
    public DbSet<RemoteDiff> RemoteDiffs { get; set; } = default!;
    public DbSet<RemoteDiffInformation> RemoteDiffInformation { get; set; } = default!;
    public DbSet<SyncErrorReport> ErrorReports { get; set; } = default!;
    public DbSet<TaskError> TaskErrors { get; set; } = default!;
    public DbSet<ErrorFile> ErrorFiles { get; set; } = default!;
    public DbSet<UploadRevisionInProgress> UploadRevisionInProgress { get; set; } = default!;
    public DbSet<RevisionStateDiff> RevertRemoteDiffs { get; set; } = default!;
    public DbSet<TransferDiff> TransferDiffs { get; set; } = default!;
    public DbSet<PendingMetadata> PendingMetadata { get; set; } = default!;
    public DbSet<MaintenanceTopKeyExternalKey> MaintenanceTopKeyExternalKeys { get; set; } = default!;

    public Dictionary<string, string?> TempTableNames { get; } = new Dictionary<string, string?>();
    /// <summary>
    /// Static, so its single permit is shared by every SyncContext instance in the process,
    /// matching SQLite's one writer at a time.
    /// </summary>
    private static readonly SemaphoreSlim _writeSemaphore = new(1, 1);
    public static SemaphoreSlim WriteSemaphore => _writeSemaphore;

    /// <summary>
    /// Logging is set up only when a logger factory was given, and the design-time factory passes
    /// none. Sensitive data such as parameter values is logged only while a debugger is attached.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (_loggerFactory != null)
        {
            if (Debugger.IsAttached)
                optionsBuilder.EnableSensitiveDataLogging();

            optionsBuilder.UseLoggerFactory(_loggerFactory);
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfigurationsFromAssembly(GetType().Assembly);

        // ConfigComputedId is stored as the Guid's 16-byte array and rebuilt from those bytes on
        // read.
        modelBuilder.Entity<TaskError>()
            .Property(x => x.ConfigComputedId)
            .HasConversion(g => g.ToByteArray(), b => new Guid(b));
    }

    /// <summary>
    /// EF Core's parameterless save overloads route here, so every synchronous save is serialized;
    /// the permit is released even when the save throws.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        _writeSemaphore.Wait();
        try
        {
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = new CancellationToken())
    {
        // The wait sits outside the try, so if cancellation fires before the permit is acquired,
        // nothing is released.
        await _writeSemaphore.WaitAsync(cancellationToken);
        try
        {
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    /// <summary>
    /// Lets EF Core design-time tools build a context against the default database file, without a
    /// logger.
    /// </summary>
    public class NotificationContextDesignFactory : IDesignTimeDbContextFactory<SyncContext>
    {
        public SyncContext CreateDbContext(string[] args)
        {
            var builder = new DbContextOptionsBuilder<SyncContext>()
                .UseSqlite(DatabaseConnectionString);

            return new SyncContext(builder.Options, null!);
        }
    }

    /// <summary>
    /// The path is relative, so the database file lands in the process's working directory; pooling
    /// is off.
    /// </summary>
    public const string DatabaseConnectionString = "Data Source=SyncContext.sqlite3;Pooling=False";

    /// <summary>
    /// Switches the database to write-ahead logging, which SQLite records in the file itself, so
    /// later connections keep it.
    /// </summary>
    public static void InitializeDatabase()
    {
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection(SyncContext.DatabaseConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL;";
        cmd.ExecuteNonQuery();
    }
}
