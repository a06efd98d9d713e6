/*
 * Repeatedly deletes unused chunk reference rows for as long as the host runs, using a fresh DI
 * scope each round. Each round waits if the last run was recent, calls DeleteUnusedChunks, and
 * then saves the finish time, which the next round reads as its last run. A failure is logged and
 * followed by a one-minute pause.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using LorriNo.Sync.Client.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LorriNo.Sync.Client.Stores.Settings;
using LorriNo.Sync.Client.Stores.SettingsStore;
using LorriNo.Sync.Client.Stores;

namespace LorriNo.Sync.Client.Services.BlobStoreCleanup;

public class ChunkDeleteProcessorBackgroundService(IServiceProvider serviceProvider, ILogger<ChunkDeleteProcessorBackgroundService> logger) : BackgroundService
{    
    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        CultureHelper.SetInvariantDateTimeCulture();

        using var serviceScope = logger.BeginScope(new Dictionary<string, object>() { { "Service", nameof(ChunkDeleteProcessorBackgroundService) } });

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // A new scope per round keeps scoped services from being shared between rounds.
                using var scope = serviceProvider.CreateScope();
                var settingsStore = scope.ServiceProvider.GetRequiredService<ICustomSettingsStore>();
                await DelayUntilNextLoop(settingsStore, cancellationToken);

                var sw = new Stopwatch();
                sw.Start();

                logger.LogInformation("Chunk delete processor started at {StartTime}", DateTimeOffset.UtcNow);
                
                var blobStoreCleanup = scope.ServiceProvider.GetRequiredService<IBlobStoreCleanup>();
                await blobStoreCleanup.DeleteUnusedChunks(logger, cancellationToken);

                sw.Stop();

                logger.LogInformation("Chunk delete processor completed successfully in {TotalSeconds} seconds", sw.Elapsed.TotalSeconds);
                // Because the next round reads this time first, every successful round is followed
                // by a full loop delay.
                settingsStore.Write(CustomSettingsKey.ChunkDeleteProcessorLastRun, DateTimeOffset.UtcNow.ToString());
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Chunk delete processor error. {Message}", exception.Message);
                // If the failure came from cancellation, this delay throws at once and ends
                // ExecuteAsync.
                await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
            }
        }
    }
    private async Task DelayUntilNextLoop(ICustomSettingsStore settingsStore, CancellationToken cancellationToken)
    {
        var loopDelay = settingsStore.ParseRead<TimeSpan, CustomSettingsKey>(CustomSettingsKey.ChunkDeleteProcessorLoopDelay).Value;
        var lastRun = settingsStore.ParseRead<DateTimeOffset, CustomSettingsKey>(CustomSettingsKey.ChunkDeleteProcessorLastRun);
        // A missing or future last run becomes MinValue, so the difference below is large and no
        // wait happens.
        lastRun = (lastRun ?? DateTimeOffset.MaxValue) > DateTimeOffset.UtcNow ? DateTimeOffset.MinValue : lastRun;

        // Waits the whole loop delay, not the remainder. Example: with a 60-minute delay and a run
        // that finished 10 minutes ago, it waits 60 minutes.
        if ((DateTimeOffset.UtcNow - lastRun) < loopDelay)
        {
            logger.LogInformation("Detected recently finished Chunk delete process. Waiting {loopDelay:N0} minutes before next run.", loopDelay.TotalMinutes);
            await Task.Delay(loopDelay, cancellationToken);
        }
    }
}
