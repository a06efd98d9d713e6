/*
 * Requests Count blobs from the utilities service and shows them in a five-column console table.
 * Rows are added while the async stream is read, but the table is written only after the stream
 * ends, so nothing appears until all rows have arrived.
 */
using System.ComponentModel;
using Garrato.BlobStore.Cli.Settings;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Utilities;

public sealed class ListBlobsSettings : ClientSettings
{
    [CommandOption("-c|--count")]
    [Description("The number of items to get")]
    [DefaultValue(15)]
    public int Count { get; set; }
}

public sealed class ListBlobsCommand : AsyncCommand<ListBlobsSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, ListBlobsSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings.Uri);
        var resultTable = new Table();
        resultTable
            .AddColumn("BlobId")
            .AddColumn("BlobKey")
            .AddColumn("BlobLevel")
            .AddColumn("LastAccessTime")
            .AddColumn("AssumedLength");
        // Indexes 2 and 4 are BlobLevel and AssumedLength, the numeric columns, so they are
        // right-aligned.
        resultTable.Columns[2].RightAligned();
        resultTable.Columns[4].RightAligned();
        var utilitiesClient = ClientFactory.CreateUtilitiesClient(settings.Uri);
        await foreach (var blob in utilitiesClient.ListBlobs(settings.Count))
        {
            resultTable.AddRow(
                blob.BlobId,
                blob.BlobKey,
                blob.BlobLevel.ToString(),
                blob.LastAccessTime.ToString(),
                blob.AssumedLength.ToString("N0")
            );
        }

        AnsiConsole.Write(resultTable);
        return 0;
    }
}
