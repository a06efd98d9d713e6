/*
 * Pulls one blob by id from the server at the settings URI. It streams results from the client's
 * Pull call, passing the force and verify options and a fresh correlation id. Progress items are
 * ignored and the sync report is kept. A known gRPC status or any other exception prints a red
 * message and returns the failure code. On success it prints the elapsed time and the report's
 * byte and chunk totals.
 */
using System.Diagnostics;

using Garrato.BlobStore.Client;

using Humanizer;

using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Sync;

public sealed class SyncPullCommand : AsyncCommand<SyncPullSettings>
{
	public override async Task<int> ExecuteAsync(CommandContext context, SyncPullSettings settings)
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
			var correlationId = Guid.NewGuid();
			await foreach (var result in client.Pull(settings.BlobId.Value, settings.Force, settings.Verify, correlationId))
			{
				// Each report overwrites the previous one, so the last report in the stream is the
				// one printed.
				result.Switch(static _ => { }, syncReport => report = syncReport);
			}
		}
		catch (global::Grpc.Core.RpcException ex)
			when (ex.StatusCode is global::Grpc.Core.StatusCode.Unimplemented)
		{
			AnsiConsole.MarkupLine("[Red]Cannot call sync pull on server side.[/]");
			returnValue = ReturnValues.Failure;
		}
		catch (global::Grpc.Core.RpcException ex)
			when (ex.StatusCode is global::Grpc.Core.StatusCode.NotFound)
		{
			AnsiConsole.MarkupLine("[Red]Blob was not found.[/]");
			returnValue = ReturnValues.Failure;
		}
		catch (Exception ex)
		{
			AnsiConsole.MarkupLine("[Red]Unknown error.[/]");
			AnsiConsole.WriteException(ex);
			returnValue = ReturnValues.Failure;
		}
		finally
		{
			// Runs on every path, so the timer stops even when the pull throws.
			sw.Stop();
		}

		if (returnValue == ReturnValues.Failure)
		{
			return (int)returnValue;
		}

		AnsiConsole.MarkupLine($"Pulled file [yellow]{settings.BlobId.Value}[/]. Operation took [yellow]{sw.Elapsed.Humanize(1)}[/]");

		AnsiConsole.WriteLine();
		// If the stream yielded no report, report stays null and these lines print the label with
		// an empty value.
		AnsiConsole.WriteLine("TotalBytes: " + report?.TotalBytes.Bytes().Humanize());
		AnsiConsole.WriteLine("BytesTransferred: " + report?.BytesTransferred.Bytes().Humanize());
		AnsiConsole.WriteLine($"TotalChunks: {report?.TotalChunks:N0}");
		AnsiConsole.WriteLine($"ChunksTransferred: {report?.ChunksTransferred:N0}");
		AnsiConsole.WriteLine();

		return (int)returnValue;
	}
}
