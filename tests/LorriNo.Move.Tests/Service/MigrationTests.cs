using LorriNo.Move.Client.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace LorriNo.Move.Tests.Service;

public class MigrationTests
{
    [Fact]
    public async Task Every_migration_applies_in_order_to_an_empty_database_and_every_table_reads()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "move.sqlite3");
        await using var context = new FileTransferContext(new DbContextOptionsBuilder<FileTransferContext>().UseSqlite($"Data Source={file}").Options);

        await context.Database.MigrateAsync();

        Assert.Equal(context.Database.GetMigrations(), await context.Database.GetAppliedMigrationsAsync());
        Assert.Empty(await context.MoveTasks!.Include(x => x.Package.Files).Include(x => x.Package.ErrorFiles).Include(x => x.Package.Acknowledged)
            .Include(x => x.MoveConfig.TransferRules.Providers).Include(x => x.MoveConfig.BackupLocation.WindowsShareLocation.Credentials).AsSplitQuery().ToListAsync());
        Assert.Empty(await context.TaskErrors!.ToListAsync());
        Assert.Empty(await context.ErrorFiles!.ToListAsync());
    }
}
