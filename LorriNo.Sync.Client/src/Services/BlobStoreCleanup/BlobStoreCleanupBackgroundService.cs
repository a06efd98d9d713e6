/*
 * Runs the blob store cleanup once at host start. TopKeyCleanup and then RefCountCleanup are both
 * awaited inside StartAsync, and after they return the finish time is saved in the settings store.
 * A saved finish time in the past makes later starts skip the work. Errors are logged and not
 * rethrown; nothing is saved in that case, so the next start tries again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Settings;
using LorriNo.Sync.Client.Stores.SettingsStore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Services.BlobStoreCleanup;

public class BlobStoreCleanupBackgroundService(IServiceProvider serviceProvider, ILogger<BlobStoreCleanupBackgroundService> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        CultureHelper.SetInvariantDateTimeCulture();

        using var serviceScope = logger.BeginScope(new Dictionary<string, object>() { { "Service", nameof(BlobStoreCleanupBackgroundService) } });
        
        try
        {
            using var scope = serviceProvider.CreateScope();
            var settingsStore = scope.ServiceProvider.GetRequiredService<ICustomSettingsStore>();

            if (DidRunOnceAlready(settingsStore))
            {
                logger.LogInformation("BlobStore cleanup not started: A previously finished run has been detected.");
                return;
            }

            var sw = new Stopwatch();
            sw.Start();
            logger.LogInformation("BlobStore cleanup started at {StartTime}", DateTimeOffset.UtcNow);

            var blobStoreCleanup = scope.ServiceProvider.GetRequiredService<IBlobStoreCleanup>();
            await blobStoreCleanup.TopKeyCleanup(logger, cancellationToken);
            await blobStoreCleanup.RefCountCleanup(logger, cancellationToken);
            
            sw.Stop();

            logger.LogInformation("BlobStore cleanup completed successfully in {TotalSeconds} seconds", sw.Elapsed.TotalSeconds);
            // Written only after both steps return; this is the marker that DidRunOnceAlready
            // checks.
            settingsStore.Write(CustomSettingsKey.BlobStoreCleanupLastRun, DateTimeOffset.UtcNow.ToString());
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "BlobStore cleanup error. {Message}", exception.Message);            
        }
    }

    private bool DidRunOnceAlready(ICustomSettingsStore settingsStore)
    {
        var lastRun = settingsStore.ParseRead<DateTimeOffset, CustomSettingsKey>(CustomSettingsKey.BlobStoreCleanupLastRun);

        // A null value means never run and gives false through MaxValue; a time later than now
        // also gives false; any time up to now gives true. Example: a value one hour in the future
        // is treated as not run.
        return (lastRun ?? DateTimeOffset.MaxValue) > DateTimeOffset.UtcNow ? false : lastRun is not null;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
