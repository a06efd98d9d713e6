/*
 * Lists the chunks of one blob through the utilities client, selecting it either by a top key and
 * level or by a blob id. With no output file, each chunk is printed as a fixed-width table row
 * numbered from 1. With an output file, each chunk becomes a CSV row in that file. Both paths
 * stream from GetChunks, so rows are written as they arrive.
 */
using System.Diagnostics;
using System.Globalization;

using CsvHelper.Configuration;

using Garrato.BlobStore.Client;
using Garrato.BlobStore.Persistence;

using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Utilities;

public class ListChunksCommand : AsyncCommand<ListChunksSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, ListChunksSettings settings)
    {
        // Uri is required up front because both output paths build their client from it.
        ArgumentNullException.ThrowIfNull(settings.Uri);

        if (settings.Output is null)
        {
            return await OutputToScreen(context, settings);
        }
        else
        {
            return await OutputToFile(context, settings);
        }
    }

    private async Task<int> OutputToScreen(CommandContext context, ListChunksSettings settings)
    {
        var client = ClientFactory.CreateUtilitiesClient(settings.Uri);

        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();

        // Create table writer
        var writer = new TableWriter();
        // The unnamed first column holds the running row number.
        writer.AddColumn(new TableColumn("", 4));
        writer.AddColumn(new TableColumn("Hash", 30));
        writer.AddColumn(new TableColumn("Level", 5));
        writer.AddColumn(new TableColumn("Length", 15));
        writer.AddColumn(new TableColumn("StoreLength", 15));

        int index = 0;

        await foreach (ChunkDetail item in GetChunks(settings, client))
        {
            writer.WriteRow(
                ++index,
                item.Hash,
                item.Level,
                item.Length.ToString("N0"),
                item.StoreLength.ToString("N0")
            );
        }
        stopwatch.Stop();

        return 0;
    }


    record CsvRecord(string Hash, short Level, long Length, long StoreLength);

    private async Task<int> OutputToFile(CommandContext context, ListChunksSettings settings)
    {
        try
        {
            // FileInfo.OpenWrite does not truncate, so deleting an existing file first keeps stale
            // bytes from a longer earlier file out of the result.
            if(settings.Output.Exists)
            {
                settings.Output.Delete();
            }

            var client = ClientFactory.CreateUtilitiesClient(settings.Uri);

            // Invariant culture keeps numbers free of locale grouping and decimal marks, and line
            // endings follow the platform.
            CsvConfiguration config = new CsvConfiguration(CultureInfo.InvariantCulture) { NewLine = System.Environment.NewLine };

            using var writer = settings.Output.OpenWrite();
            using var textWriter = new StreamWriter(writer);
            using var csvWriter = new CsvHelper.CsvWriter(textWriter, config);

            await foreach (ChunkDetail item in GetChunks(settings, client))
            {
                var record = new CsvRecord(item.Hash, item.Level, item.Length, item.StoreLength);

                csvWriter.WriteRecord(record);
                await csvWriter.NextRecordAsync();
            }

            AnsiConsole.MarkupLine("Wrote information to [yellow]" + Markup.Escape(settings.Output.FullName) + "[/]");

            return 0;

        }
        catch(Exception ex)
        {
            // Failures from file handling, from the client, or from GetChunks when no selector is
            // set are printed here and become exit code -1.
            AnsiConsole.WriteException(ex);
        }

        return -1;
    }


    private static IAsyncEnumerable<ChunkDetail> GetChunks(ListChunksSettings settings, GrpcBlobStoreUtilitiesClient client)
    {
        // TopKey takes precedence when both selectors are set, and Level applies only to this
        // branch.
        if (settings.TopKey is not null)
        {
            return client.GetBlobInformation(settings.TopKey, settings.Level);
        }
        else if (settings.BlobId.HasValue)
        {
            return client.GetBlobInformation(settings.BlobId.Value);
        }

        // With no selector given, this exception escapes ExecuteAsync on the screen path but is
        // caught and reported on the file path.
        throw new ArgumentOutOfRangeException();
    }
}
