/*
 * Releases the cleanup lock on the server at the settings URI through a maintenance client, then
 * prints an outcome message chosen from the returned flag, followed by the call's duration.
 */
using System.Diagnostics;

using Garrato.BlobStore.Cli.Settings;

using Humanizer;

using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Maintenance;

public sealed class MaintenanceCleanupLockRelease : AsyncCommand<ClientSettings>
{
	public override async Task<int> ExecuteAsync(CommandContext context, ClientSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings.Uri, nameof(settings.Uri));

		var mClient = ClientFactory.CreateMaintenanceClient(settings.Uri);

		var sw = new Stopwatch();
		sw.Start();

		var result = await mClient.CleanupLockReleaseAsync();

		sw.Stop();

		if (result is false)
		{
			AnsiConsole.WriteLine($"Successfully released cleanup lock.");
		}
		else
		{
			AnsiConsole.WriteLine($"Failed to release cleanup lock.");
		}

		AnsiConsole.WriteLine($"Operation took {sw.Elapsed.Humanize()}.");

		// Both branches exit with 0, so a calling script cannot read the outcome from the exit
		// code.
		return 0;
	}
}
