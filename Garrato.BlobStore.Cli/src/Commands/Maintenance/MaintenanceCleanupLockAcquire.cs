/*
 * Acquires the cleanup lock on the server at the settings URI through a maintenance client, then
 * prints whether the lock was obtained and how long the call took.
 */
using System.Diagnostics;

using Garrato.BlobStore.Cli.Settings;

using Humanizer;

using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Maintenance;

public sealed class MaintenanceCleanupLockAcquire : AsyncCommand<ClientSettings>
{
	public override async Task<int> ExecuteAsync(CommandContext context, ClientSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings.Uri, nameof(settings.Uri));

		var mClient = ClientFactory.CreateMaintenanceClient(settings.Uri);

		var sw = new Stopwatch();
		sw.Start();

		var result = await mClient.CleanupLockAcquireAsync();

		sw.Stop();

		if (result)
		{
			AnsiConsole.WriteLine($"Successfully acquired cleanup lock.");
		}
		else
		{
			AnsiConsole.WriteLine($"Failed to acquire cleanup lock.");
		}

		AnsiConsole.WriteLine($"Operation took {sw.Elapsed.Humanize()}.");

		// The exit code is 0 whether or not the lock was acquired; only the printed message
		// differs.
		return 0;
	}
}
