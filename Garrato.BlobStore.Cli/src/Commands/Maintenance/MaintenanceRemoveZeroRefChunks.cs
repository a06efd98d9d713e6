/*
 * Runs one blob store maintenance pass: it builds a maintenance client from the given URI, then
 * removes zero-reference-count chunks and then unused blob files under a progress display, and
 * prints both counts and the elapsed time.
 */
using System.Diagnostics;
using Garrato.BlobStore.Client;
using Humanizer;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Maintenance;

public sealed class MaintenanceRemoveZeroRefChunks : AsyncCommand<MaintenanceRemoveZeroRefChunksSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, MaintenanceRemoveZeroRefChunksSettings settings)
    {
        // Only the URI is checked here, so a null URI throws before any client is created.
        ArgumentNullException.ThrowIfNull(settings.Uri);

        var mClient = ClientFactory.CreateMaintenanceClient(settings.Uri);

        // The local Execute function assigns these counters, so they hold real results only after
        // the progress block has finished.
        var removedChunksCount = 0;
        var removedUnusedFilesCount = 0;

        var stopwatch = new Stopwatch();
        stopwatch.Start();
        await AnsiConsole.Progress().Columns(new TaskDescriptionColumn(), new ElapsedTimeColumn()).StartAsync(async ctx => { await Execute(ctx); });

        stopwatch.Stop();

        AnsiConsole.WriteLine("Finished removal of zero reference count chunks.");
        AnsiConsole.WriteLine($"Removed {removedChunksCount} chunks.");
        AnsiConsole.WriteLine($"Removed {removedUnusedFilesCount} unused blob files.");
        AnsiConsole.WriteLine($"Operation took {stopwatch.Elapsed.Humanize()}.");

        return 0;

        async Task Execute(ProgressContext ctx)
        {
            var fetchProgress = ctx.AddTask("Removing zero reference count chunks");
            removedChunksCount = await mClient.RemoveZeroRefCountChunksAsync(force: settings.Force);
            removedUnusedFilesCount = await mClient.RemoveUnusedBlobFilesAsync();
            fetchProgress.StopTask();
        }
    }
}
