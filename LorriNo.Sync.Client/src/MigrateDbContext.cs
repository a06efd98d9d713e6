/*
 * Applies pending Entity Framework migrations to the sync database at startup, retrying failed
 * attempts, then backfills an UploadRevisionInProgress row for each task that has blob transfer
 * state but no such row yet. The work runs in its own service scope and ends with one SaveChanges
 * call; any failure is logged and rethrown, so startup stops.
 */
using Dapper;
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Client.Infrastructure.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Polly;

namespace LorriNo.Sync.Client;

public static class MigrateDbContextHostExtensions
{
    /// <summary>
    /// Returns the same host so the call can be chained during startup.
    /// </summary>
    public static async Task<IHost> MigrateDbContext(this IHost host)
    {
        using var scope = host.Services.CreateScope();
        var services = scope.ServiceProvider;
        var context = services.GetRequiredService<SyncContext>();
        var logger = services.GetRequiredService<ILogger<SyncContext>>();

        try
        {
            logger.LogInformation($"Migrating database associated with context {typeof(SyncContext).Name}");

            // Two retries after waits of 1 and 2 seconds, giving at most three migration attempts
            // for any exception.
            var retry = Policy.Handle<Exception>()
                .WaitAndRetryAsync(new[]
                {
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(2),
                });

            var pendingMigrations = await context.Database.GetPendingMigrationsAsync();

            await retry.ExecuteAsync(async () => await context.Database.MigrateAsync());

            var dbConnection = context.Database.GetDbConnection();

            // The left join leaves UploadRevisionInProgressId null for tasks without a row, and
            // grouping yields one result per task with blob transfer state.
            var results = await dbConnection.QueryAsync<MigrateUploadRevisionInProgressResult>(
                "select ur.Id UploadRevisionInProgressId, st.TaskId TaskIdString\n                                                                      from BlobTransferState bt\n                                                                      join SyncFile sf on bt.SyncFileId = sf.Id\n                                                                      join SyncTask st on sf.TaskId = st.Id\n                                                                      left join UploadRevisionInProgress ur on st.TaskId = ur.TaskId\n                                                                      group by sf.TaskId");

            // The default for a string is null, so this keeps only tasks the left join found no
            // row for; TaskId parsing throws FormatException if TaskIdString is not a valid Guid.
            var missingUploadRevisionInProgress = results
                .Where(x => x.UploadRevisionInProgressId == default)
                .Select(x => new UploadRevisionInProgress
                {
                    TaskId = x.TaskId
                });

            await context.UploadRevisionInProgress.AddRangeAsync(missingUploadRevisionInProgress);

            await context.SaveChangesAsync();

            logger.LogInformation($"Migrated database associated with context {typeof(SyncContext).Name}");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"An error occurred while migrating the database used on context {typeof(SyncContext).Name}");

            throw;
        }

        return host;
    }
}

public class MigrateUploadRevisionInProgressResult
{
    public string UploadRevisionInProgressId { get; set; }
    public string TaskIdString { get; set; }
    /// <summary>
    /// Parsed on each read rather than stored, so invalid text fails only when the property is
    /// used.
    /// </summary>
    public Guid TaskId => Guid.Parse(TaskIdString);
}
