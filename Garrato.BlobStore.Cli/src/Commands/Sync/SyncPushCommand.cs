/*
 * Pushes one blob by id to the server at the settings URI. It streams results from the client's
 * Push call with a new Guid, the force option and verification turned off. Progress items are
 * ignored and the last sync report is kept. An Unimplemented gRPC status, or any other exception,
 * prints to the console and yields the failure code. On success it prints the elapsed time, with
 * sizes shown both humanized and as exact byte counts.
 */
using System.Diagnostics;

using Garrato.BlobStore.Cli.Settings;
using Garrato.BlobStore.Client;

using Humanizer;

using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Sync;

/// <summary>
/// Adds no members to SyncSettings.
/// </summary>
public class SyncPushSettings : SyncSettings
{
}

public sealed class SyncPushCommand : AsyncCommand<SyncPushSettings>
{
	public override async Task<int> ExecuteAsync(CommandContext context, SyncPushSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings.Uri, nameof(settings.Uri));
		ArgumentNullException.ThrowIfNull(settings.BlobId, nameof(settings.BlobId));

		var client = ClientFactory.CreateClient(settings.Uri);

		var sw = new Stopwatch();
		sw.Start();

		var returnValue = ReturnValues.Success;
		SyncReport? report = null;

		try
		{
			// Verification is always disabled here, whatever the settings hold.
			await foreach (var result in client.Push(settings.BlobId.Value, Guid.NewGuid(), settings.Force, verify: false))
			{
				result.Switch(static _ => { }, syncReport => report = syncReport);
			}
		}
		catch (global::Grpc.Core.RpcException ex)
			when (ex.StatusCode is global::Grpc.Core.StatusCode.Unimplemented)
		{
			AnsiConsole.MarkupLine("[Red]Cannot call sync push on server side.[/]");
			returnValue = ReturnValues.Failure;
		}
		catch (Exception ex)
		{
			AnsiConsole.WriteException(ex);
			returnValue = ReturnValues.Failure;
		}
		finally
		{
			sw.Stop();
		}

		if (returnValue == ReturnValues.Failure)
		{
			return (int)returnValue;
		}

		AnsiConsole.MarkupLine($"Pushed file [yellow]{settings.BlobId.Value}[/]. Operation took [yellow]{sw.Elapsed.Humanize(1)}[/]");

		AnsiConsole.WriteLine();
		// If no report was received, these null-conditional values render as empty text inside the
		// markup.
		AnsiConsole.MarkupLine($"TotalBytes: [yellow]{report?.TotalBytes.Bytes().Humanize()}[/] ([yellow]{report?.TotalBytes:N0}[/] bytes)");
		AnsiConsole.MarkupLine($"BytesTransferred: [yellow]{report?.BytesTransferred.Bytes().Humanize()}[/] ([yellow]{report?.BytesTransferred:N0}[/] bytes)");
		AnsiConsole.MarkupLine($"TotalChunks: [yellow]{report?.TotalChunks:N0}[/]");
		AnsiConsole.MarkupLine($"ChunksTransferred: [yellow]{report?.ChunksTransferred:N0}[/]");
		AnsiConsole.WriteLine();

		return (int)returnValue;
	}
}
