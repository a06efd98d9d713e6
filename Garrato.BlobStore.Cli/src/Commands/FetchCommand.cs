/*
 * Downloads one blob from the server into a local file and reports the written size and elapsed
 * time. The blob is chosen either by its id or by a top key plus level. The existing output file
 * is deleted first, so the new file holds only the fetched bytes and no leftover tail from a
 * longer old file.
 */
using System.ComponentModel;
using System.Diagnostics;
using Garrato.BlobStore.Cli.Settings;
using Humanizer;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands;

public class FetchSettings : ClientSettings
{
    [Description("The location where to store the file.")]
    [CommandOption("-o|--output")]
    public FileInfo Output { get; init; }

    [CommandOption("-i|--blob-store-id")]
    [Description("The blob store id of the file to fetch")]
    public Guid? BlobId { get; init; }

    [CommandOption("-k|--top-key")]
    [Description("The top key of the blob to be fetched.")]
    public string? TopKey { get; init; }

    [CommandOption("-l|--top-level")]
    [Description("The top level of the blob to be fetched.")]
    public short? TopLevel { get; init; }
}

public sealed class FetchCommand : AsyncCommand<FetchSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, FetchSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings.Uri);
        ArgumentNullException.ThrowIfNull(settings.Output);
        var client = ClientFactory.CreateClient(settings.Uri);
        var stopwatch = new Stopwatch();
        stopwatch.Start();
        if (settings.Output.Exists)
        {
            settings.Output.Delete();
        }

        await using var stream = settings.Output.Open(FileMode.OpenOrCreate, FileAccess.Write);
        // An id wins when it is given; otherwise both -k and -l are required, and a missing -l
        // makes TopLevel!.Value throw InvalidOperationException.
        if (settings.BlobId != null)
        {
            await client.FetchFile(stream, settings.BlobId.Value, Guid.NewGuid());
        }
        else
        {
            await client.FetchFile(stream, settings.TopKey!, settings.TopLevel!.Value, Guid.NewGuid());
        }
        // Timing stops before the flush and the size lookup, so it covers only the transfer call.
        stopwatch.Stop();
        // The size shown is read from the FileInfo after writing, so the stream is flushed first.
        await stream.FlushAsync();
        // Refresh reloads the file's metadata, since FileInfo caches Length and would otherwise
        // report the state from before the write.
        settings.Output.Refresh();
        AnsiConsole.MarkupLine(
            $"Fetched blob to file [Yellow]{Markup.Escape(settings.Output.FullName)}[/] ({settings.Output.Length.Bytes()}) with id [Yellow]{settings.BlobId?.ToString() ?? settings.TopKey}[/]. Operation took [Yellow]{stopwatch.Elapsed.Humanize()}[/]",
            ConsoleColor.Green
        );
        AnsiConsole.WriteLine();
        return 0;
    }
}
