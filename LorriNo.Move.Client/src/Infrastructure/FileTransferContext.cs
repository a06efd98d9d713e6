/*
 * Defines the Entity Framework model for the client's SQLite store and opens the connection it
 * runs on. The model maps some sets to fixed table names, stores Guid columns as byte arrays and
 * passes share credentials through CredentialEncryption. EncryptPlainTextCredentials re-saves
 * credentials still stored as plain text. InitializeSQLiteConnection picks between the new plain
 * file and the old encrypted one, exporting the old one into the new file when only the old one
 * exists, and the design-time factory opens its connection the same way.
 */
using System.Linq;
using System.Threading.Tasks;
using LorriNo.Move.Client.Models;
using LanvoTec.Utils;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Design;
namespace LorriNo.Move.Client.Infrastructure;

public class FileTransferContext : DbContext

{
    public DbSet<MoveTask>? MoveTasks { get; set; }
    public DbSet<Package>? Packages { get; set; }
    public DbSet<Acknowledge>? Acknowledges { get; set; }
    public DbSet<TaskError>? TaskErrors { get; set; }
    public DbSet<ErrorFile>? ErrorFiles { get; set; }
    public DbSet<MoveConfig>? MoveConfigs { get; set; }
    public DbSet<TransferRules>? TransferRules { get; set; }
    public DbSet<Provider>? Providers { get; set; }

    public FileTransferContext(DbContextOptions options) : base(options)
    {

    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The tables keep the names the migrations gave them before these sets existed.
        modelBuilder.Entity<MoveConfig>().ToTable("MoveConfig");
        modelBuilder.Entity<TransferRules>().ToTable("TransferRules");
        modelBuilder.Entity<Provider>().ToTable("Provider");

        // Guids are stored as the 16 bytes from ToByteArray and rebuilt by the byte-array
        // constructor, which reads that layout back exactly; raw SQL on these columns therefore
        // sees blobs, not Guid text.
        modelBuilder.Entity<Acknowledge>()
            .Property<Guid>(x => x.PackageId)
            .HasConversion(
                g => g.ToByteArray(),
                b => new Guid(b));

        modelBuilder.Entity<ErrorFile>()
            .Property<Guid>(x => x.ConfigComputedId)
            .HasConversion(
                g => g.ToByteArray(),
                b => new Guid(b));

        modelBuilder.Entity<MoveConfig>()
            .Property<Guid>(x => x.Guid)
            .HasConversion(
                g => g.ToByteArray(),
                b => new Guid(b));

        modelBuilder.Entity<Package>()
            .Property<Guid>(x => x.Guid)
            .HasConversion(
                g => g.ToByteArray(),
                b => new Guid(b));

        modelBuilder.Entity<Package>()
            .Property<Guid>(x => x.LorriNoId)
            .HasConversion(
                g => g.ToByteArray(),
                b => new Guid(b));

        modelBuilder.Entity<Provider>()
            .Property<Guid>(x => x.ProviderId)
            .HasConversion(
                g => g.ToByteArray(),
                b => new Guid(b));

        modelBuilder.Entity<TaskError>()
            .Property<Guid>(x => x.ConfigComputedId)
            .HasConversion(
                g => g.ToByteArray(),
                b => new Guid(b));

        // Username and Password go through Encrypt on every write and Decrypt on every read, so
        // entities hold the decrypted text; Domain is stored as is.
        modelBuilder.Entity<WindowsShareCredentials>(credentials =>
        {
            credentials.Property(x => x.Username)
                .HasConversion(
                    v => CredentialEncryption.Encrypt(v),
                    v => CredentialEncryption.Decrypt(v));

            credentials.Property(x => x.Password)
                .HasConversion(
                    v => CredentialEncryption.Encrypt(v),
                    v => CredentialEncryption.Decrypt(v));
        });

        base.OnModelCreating(modelBuilder);
    }

    /// <summary>
    /// Rows are found with raw SQL because the test must look at the stored column text, while a
    /// LINQ filter on these properties would compare converted values.
    /// </summary>
    public async Task EncryptPlainTextCredentials()
    {
        // A row matches when either column lacks the enc:v1: prefix; both placeholders refer to
        // the one parameter, whose trailing % matches any text.
        List<WindowsShareCredentials> plainTextCredentials = await Set<WindowsShareCredentials>()
        .FromSqlRaw("SELECT * FROM WindowsShareCredentials WHERE Username NOT LIKE {0} OR Password NOT LIKE {0}", "enc:v1:%").ToListAsync();

        if (plainTextCredentials.Count == 0)
        {
            return;
        }

        // The loaded values equal what would be written back, so the change tracker sees nothing
        // changed; forcing IsModified makes SaveChangesAsync issue an UPDATE that sends both
        // columns through Encrypt.
        foreach (WindowsShareCredentials credential in plainTextCredentials)
        {
            Entry(credential).Property(x => x.Username).IsModified = true;
            Entry(credential).Property(x => x.Password).IsModified = true;
        }

        // Overwrite deleted pages in the database file with zeroes
        await Database.ExecuteSqlRawAsync("PRAGMA secure_delete = ON;");

        await SaveChangesAsync();

        // Disable secure delete so the database is quicker, and we don't have to overwrite deleted content every time something is deleted
        await Database.ExecuteSqlRawAsync("PRAGMA secure_delete = OFF;");

        // Make sure any dirty data in WAL file is force writed to the main database file
        await Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);");
    }

    /// <summary>
    /// Used by the EF Core tools at design time; it opens the connection through
    /// InitializeSQLiteConnection, so running the tools migrates an old encrypted file when the new
    /// one is absent.
    /// </summary>
    public class NotificationContextDesignFactory : IDesignTimeDbContextFactory<FileTransferContext>
    {
        public FileTransferContext CreateDbContext(string[] args)
        {
            var optionsBuilder = new DbContextOptionsBuilder<FileTransferContext>();


            DbContextOptions<FileTransferContext> options = optionsBuilder
                .UseSqlite(InitializeSQLiteConnection("MoveClientFileTransferContext.sqlite3")).Options;

            return new FileTransferContext(options);
        }
    }

    /// <summary>
    /// Initializes a sqlite connection with proper PRAGMAs settings set to use WAL journal mode
    /// </summary>
    /// <returns>A Sqlite connection</returns>
    public static SqliteConnection InitializeSQLiteConnection(string newDBName = "MoveClientFileTransferContext.sqlite3", bool useOldDb = false)
    {
        var oldDbName = "FileTransferContext.sqlite3";

        // Order matters: useOldDb wins, then the new file is used when it exists or there is no
        // old file. The old file is exported only when FileTransferContext.sqlite3 is present and
        // MoveClientFileTransferContext.sqlite3 is absent.
        if (useOldDb)
        {
            return InitializeEncryptedSQLiteConnection(oldDbName);
        }
        else if (File.Exists(newDBName) || !File.Exists(oldDbName))
        {
            return InitializePlainSqliteConnection(newDBName);
        }


        return MigrateToUnencryptedConnection(oldDbName, newDBName);
    }

    private static SqliteConnection InitializeEncryptedSQLiteConnection(string dbName)
    {
        string connectionString = $"Data Source={dbName}";
        var connection = new SqliteConnection(connectionString);

        connection.Open();

        string password = "<database-password>";

        SqliteCommand command = connection.CreateCommand();

        command.CommandText = "SELECT quote($password);";
        command.Parameters.AddWithValue("$password", password);
        var escapedPassword = (string)command.ExecuteScalar();

        command.CommandText = $"PRAGMA key = {escapedPassword}";
        command.Parameters.Clear();
        command.ExecuteNonQuery();

        // Set WAL journal mode
        command.CommandText = "PRAGMA journal_mode=WAL;";
        command.ExecuteNonQuery();

        // Allocate 20MB (20000 * 1KB) of RAM for query and page cache
        command.CommandText = "PRAGMA cache_size=-20000;";
        command.ExecuteNonQuery();

        return connection;
    }

    /// <summary>
    /// The export is written under a .tmp name and renamed only after it completes, so an
    /// interrupted run never leaves a partial file under the name InitializeSQLiteConnection checks
    /// for.
    /// </summary>
    private static SqliteConnection MigrateToUnencryptedConnection(string encryptedDBName, string newDBName)
    {
        SqliteConnection connection = InitializeEncryptedSQLiteConnection(encryptedDBName);

        string tempDBName = newDBName + ".tmp";
        // Clears a leftover from an interrupted run; File.Delete does nothing when the file is
        // absent.
        File.Delete(tempDBName);

        SqliteCommand command = connection.CreateCommand();

        // Attach a encrypted db to unencrypted db
        command.CommandText = "ATTACH DATABASE $newDBName AS plaintext KEY '';  -- empty key will disable encryption";
        command.Parameters.AddWithValue("$newDBName", tempDBName);
        command.ExecuteNonQuery();
        command.Parameters.Clear();

        // Export the contents to new database
        command.CommandText = "SELECT sqlcipher_export('plaintext');";
        command.ExecuteNonQuery();

        command.CommandText = "DETACH DATABASE plaintext;";
        command.ExecuteNonQuery();

        connection.Close();
        // Close alone hands the connection back to the pool; ClearPool really closes it so the
        // database files are released before the rename.
        SqliteConnection.ClearPool(connection);

        // File.Move throws if newDBName exists; this path is reached only when it does not.
        File.Move(tempDBName, newDBName);

        return InitializePlainSqliteConnection(newDBName);
    }

    /// <summary>
    /// Opens the file without a key, creating it if missing, and sets the same WAL mode and cache
    /// size as the encrypted path.
    /// </summary>
    private static SqliteConnection InitializePlainSqliteConnection(string dbName)
    {
        string connectionString = $"Data Source={dbName}";
        SqliteConnection connection = new SqliteConnection(connectionString);

        SqliteCommand command = connection.CreateCommand();

        connection.Open();

        // Set WAL journal mode
        command.CommandText = "PRAGMA journal_mode=WAL;";
        command.ExecuteNonQuery();

        // Allocate 20MB (20000 * 1KB) of RAM for query and page cache
        command.CommandText = "PRAGMA cache_size=-20000;";
        command.ExecuteNonQuery();

        return connection;
    }
}
