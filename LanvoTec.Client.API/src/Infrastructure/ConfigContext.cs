using LanvoTec.Client.API.Infrastructure.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace LanvoTec.Client.API.Infrastructure
{
    public class ConfigContext : DbContext
    {
        public ConfigContext(DbContextOptions<ConfigContext> options) : base(options)
        {
        }

        public DbSet<Installation> Installations { get; set; } = null!;
        public DbSet<RotatingKey> RotatingKeys { get; set; } = null!;

        /// <summary>
        /// The database file is named relative to the working directory, which Program sets to the
        /// content root.
        /// </summary>
        public static string InitializeSQLiteConnection(string databaseName)
        {
            return new SqliteConnectionStringBuilder { DataSource = databaseName }.ToString();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Installation>()
                .HasMany(i => i.RotatingKeys)
                .WithOne()
                .HasForeignKey(k => k.InstallationId);

            modelBuilder.Entity<RotatingKey>()
                .Property(k => k.Type)
                .HasConversion<string>();
        }
    }
}
