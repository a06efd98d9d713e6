/*
 * Deletes one blob on the server by its id and prints how long the call took. It prints no result
 * from the server and returns 0 once DeleteFile completes.
 */
using System.ComponentModel;
using System.Diagnostics;
using Garrato.BlobStore.Cli.Settings;
using Humanizer;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Utilities;

public class DeleteSettings : ClientSettings
{
    [CommandOption("-i|--blob-store-id")]
    [Description("The blob store id of the file to delete")]
    public Guid BlobId { get; init; }
}

public class DeleteCommand : AsyncCommand<DeleteSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, DeleteSettings settings)
    {
        var client = ClientFactory.CreateClient(settings.Uri);
        var stopwatch = new Stopwatch();
        stopwatch.Start();
        // A new Guid is generated for every call and passed alongside the blob id.
        await client.DeleteFile(settings.BlobId, Guid.NewGuid());
        stopwatch.Stop();
        AnsiConsole.MarkupLine(
            $"Deleted blob  with id [Yellow]{settings.BlobId}[/]. Operation took [Yellow]{stopwatch.Elapsed.Humanize()}[/]",
            ConsoleColor.Green
        );
        AnsiConsole.WriteLine();
        return 0;
    }
}
