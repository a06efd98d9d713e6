/*
 * Brings the database schema up to date at host startup inside a fresh service scope. It drops the
 * __EFMigrationsLock table, applies pending migrations, then encrypts credentials still stored as
 * plain text. Any failure is logged and rethrown.
 */
using LorriNo.Move.Client.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LorriNo.Move.Client.Extensions
{
   
    public static class IWebHostExtensions
    {
        public static async Task MigrateDbContext(this IHost host)
        {
            // The scope supplies a scoped FileTransferContext and disposes it once this method
            // ends, whether it succeeds or fails.
            using var scope = host.Services.CreateScope();
            var services = scope.ServiceProvider;
            var context = services.GetService<FileTransferContext>();
            var logger = services.GetRequiredService<ILogger<FileTransferContext>>();

            try
            {
                logger.LogInformation($"Migrating database associated with context {nameof(FileTransferContext)}");
                // This runs before MigrateAsync, so any lock rows left in that table are gone when
                // migration starts.
                await context.Database.ExecuteSqlRawAsync("DROP TABLE IF EXISTS __EFMigrationsLock;");
                await context.Database.MigrateAsync();
                // This is reached only after MigrateAsync has completed without an exception.
                await context.EncryptPlainTextCredentials();
                logger.LogInformation($"Migrated database associated with context {nameof(FileTransferContext)}");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"An error occurred while migrating the database used on context {nameof(FileTransferContext)}");
                // Rethrowing after logging keeps the failure visible to whoever awaits startup.
                throw;
            }
        }
    }
}
