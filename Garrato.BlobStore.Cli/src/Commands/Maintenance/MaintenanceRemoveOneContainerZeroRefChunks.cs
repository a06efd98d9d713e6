/*
 * Asks the server, through a maintenance client, to remove zero-reference-count chunks from one
 * container, passing the --force flag along. The call runs inside a Spectre progress display that
 * shows only a description and elapsed time. Once the display closes, the command prints the
 * counts and the total duration.
 */
using System.ComponentModel;
using System.Diagnostics;

using Garrato.BlobStore.Cli.Settings;

using Humanizer;

using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Maintenance;

public class MaintenanceRemoveOneContainerZeroRefChunksSettings : ClientSettings
{
	/// <summary>
	/// Passed unchanged to the removal call, and false when the option is omitted.
	/// </summary>
	[CommandOption("--force")]
	[Description("Force a delete of all chunks with zero reference count.")]
	public bool Force { get; init; }
}

public sealed class MaintenanceRemoveOneContainerZeroRefChunks : AsyncCommand<MaintenanceRemoveOneContainerZeroRefChunksSettings>
{
	public override async Task<int> ExecuteAsync(CommandContext context, MaintenanceRemoveOneContainerZeroRefChunksSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings.Uri, nameof(settings.Uri));

		var mClient = ClientFactory.CreateMaintenanceClient(settings.Uri);

		var removedChunksCount = 0;
		var removedUnusedFilesCount = 0;

		var sw = new Stopwatch();
		sw.Start();

		await AnsiConsole
			.Progress()
			.Columns(new TaskDescriptionColumn(), new ElapsedTimeColumn())
			.StartAsync(async ctx =>
			{
				var fetchProgress = ctx.AddTask("Removing zero reference count chunks from one container", true, 100);

				var result = await mClient.RemoveOneContainerWithZeroRefCountChunks(settings.Force);

				// Kept outside the lambda so the count can still be printed after the progress
				// display has closed.
				removedChunksCount = result;

				fetchProgress.StopTask();
			});

		sw.Stop();

		AnsiConsole.WriteLine($"Finished removal of zero reference count chunks from one container.");
		AnsiConsole.WriteLine($"Removed {removedChunksCount} chunks.");
		AnsiConsole.WriteLine($"Removed {removedUnusedFilesCount} unused blob files.");
		AnsiConsole.WriteLine($"Operation took {sw.Elapsed.Humanize()}.");

		return 0;
	}
}
