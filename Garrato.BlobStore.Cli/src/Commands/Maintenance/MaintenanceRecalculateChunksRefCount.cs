using System.Diagnostics;

using Garrato.BlobStore.Cli.Settings;

using Humanizer;

using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Maintenance;

/// <summary>
/// Rebuilds chunk reference counts in three server calls: mark every chunk, count references from
/// each top key, then restore the chunks that remain marked.
/// </summary>
public sealed class MaintenanceRecalculateChunksRefCount : AsyncCommand<ClientSettings>
{
	/// <summary>
	/// Marker count for chunks being recalculated; the steps depend on it staying the same value
	/// across all three calls.
	/// </summary>
	private static readonly int _maintenanceChunkRefCount = -10000;

	public override async Task<int> ExecuteAsync(CommandContext context, ClientSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings.Uri, nameof(settings.Uri));

		var mClient = ClientFactory.CreateMaintenanceClient(settings.Uri);

		var nonMaintenanceChunkCount = 0;
		var topKeyCount = 0;

		var sw = new Stopwatch();
		sw.Start();

		await AnsiConsole
			.Progress()
			.Columns(new TaskDescriptionColumn(), new ProgressBarColumn(), new PercentageColumn(), new ElapsedTimeColumn())
			.StartAsync(async ctx =>
			{
				// Counts finished steps against a maximum of three, so the bar reaches 100% after
				// the last step.
				var state = 0;

				var progress = ctx.AddTask("Removing zero reference count chunks", true, 3);

				// Step 1: Set all non maintenance chunks ref count to the maintenance ref count.
				nonMaintenanceChunkCount = await mClient.SetNonMaintenanceChunksRefCountToAsync(_maintenanceChunkRefCount);
				progress.Value(state++);

				// Step 2: Increment ref count for all top level chunks based on number of topkeys that reference a chunk.
				await foreach (var topKeyExternalKey in mClient.GetAllTopKeyExternalKeysAsync())
				{
					// Each top key adds one to each top-level chunk it references, so a chunk
					// shared by 3 top keys ends at the marker plus 3.
					await mClient.IncrementTopLevelChunksRefCountAsync(topKeyExternalKey, 1);
					topKeyCount++;
				}
				progress.Value(state++);

				// Step 3: Update remaining maintenance chunks back to normal count.
				await mClient.UpdateMaintenanceChunkRefCountBackToNormalAsync(_maintenanceChunkRefCount);
				progress.Value(state++);

				progress.StopTask();
			});

		sw.Stop();

		AnsiConsole.WriteLine($"Finished recalculation of chunk's reference count.");
		AnsiConsole.WriteLine($"Amount of chunks affected: {nonMaintenanceChunkCount}.");
		AnsiConsole.WriteLine($"Amount of topkeys: {topKeyCount}.");
		AnsiConsole.WriteLine($"Operation took {sw.Elapsed.Humanize()}.");

		return 0;
	}
}
