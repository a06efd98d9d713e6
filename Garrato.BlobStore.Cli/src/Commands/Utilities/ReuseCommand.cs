/*
 * Walks every blob in the store, counts how often each lowest-level chunk hash is referenced
 * across all of them, and prints deduplication figures from those counts. ReuseSettings carries
 * only the inherited client options, and Tally holds one hash's length and reference count. The
 * work is a single pass that fills a dictionary, followed by sums over its values and a Spectre
 * table.
 */
using Garrato.BlobStore.Client;
using Garrato.BlobStore.Cli.Settings;

using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Utilities;

public sealed class ReuseSettings : ClientSettings
{
}

/// <summary>
/// Per-hash record: Length is taken from the first chunk seen with that hash and is not updated by
/// later ones.
/// </summary>
public sealed class Tally
{
    public long Length { get; set; } = default;
    public int UsedCount { get; set; } = default;
}

public sealed class ReuseCommand : AsyncCommand<ReuseSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, ReuseSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings.Uri);

        GrpcBlobStoreUtilitiesClient client = ClientFactory.CreateUtilitiesClient(settings.Uri);

        AnsiConsole.MarkupLine("[yellow]Fetching all blobs from the blobstore...[/]");
        AnsiConsole.WriteLine();

        var chunkOccurrences = new Dictionary<string, Tally>();
        int blobCount = 0;

        // Fetch all blobs and collect level 0 chunk hashes
        await foreach (var blobInfo in client.ListBlobs(int.MaxValue))
        {
            blobCount++;

            // Each blob's chunk list is fetched separately, so the number of calls grows with the
            // blob count.
            await foreach (var chunk in client.GetBlobInformation(Guid.Parse(blobInfo.BlobId)))
            {
                // Only process level 0 chunks
                if (chunk.Level <= 0)
                {
                    // Any level at or below zero is counted. A new hash starts at zero, and the
                    // increment below makes its first use count as one.
                    if (!chunkOccurrences.ContainsKey(chunk.Hash))
                    {
                        chunkOccurrences[chunk.Hash] = new Tally()
                        {
                            Length = chunk.Length,
                            UsedCount = 0,
                        };
                    }

                    chunkOccurrences[chunk.Hash].UsedCount++;
                }
            }
        }

        // Calculate deduplication statistics
        var totalChunkReferences = chunkOccurrences.Values.Sum(list => list.UsedCount);
        var uniqueChunks = chunkOccurrences.Count;
        // Logical bytes count every reference at full length, while physical bytes count each hash
        // once.
        var totalBytesLogical = chunkOccurrences.Values.Sum(list => list.Length * list.UsedCount);
        var totalBytesPhysical = chunkOccurrences.Values.Sum(list => list.Length);
        var savedBytes = totalBytesLogical - totalBytesPhysical;
        // Example: hash A of 100 bytes used 3 times and hash B of 50 bytes used once give 4
        // references, 2 unique, 350 logical, 150 physical, 200 saved and a ratio of 2.33.
        var deduplicationRatio = totalBytesPhysical > 0 ? (double)totalBytesLogical / totalBytesPhysical : 0;

        AnsiConsole.MarkupLine($"[green]Analyzed {blobCount} blobs[/]");
        AnsiConsole.WriteLine();

        // Display results
        var table = new Table();
        table.Border(TableBorder.Rounded);
        table.AddColumn("Metric");
        table.AddColumn("Value");
        table.AddColumn("Percentage");

        // The zero guards keep an empty store at 0%. In the example above, reuse is 2 of 4
        // references, or 50.0%, and savings are 200 of 350 bytes, or 57.1%.
        double reusePercentage = totalChunkReferences > 0 ? ((double)(totalChunkReferences - uniqueChunks) / totalChunkReferences) * 100 : 0;
        double savingsPercentage = totalBytesLogical > 0 ? ((double)savedBytes / totalBytesLogical) * 100 : 0;
        double uniquePercentage = totalChunkReferences > 0 ? ((double)uniqueChunks / totalChunkReferences) * 100 : 0;
        double physicalPercentage = totalBytesLogical > 0 ? ((double)totalBytesPhysical / totalBytesLogical) * 100 : 0;

        table.AddRow("Total Chunk References", $"{totalChunkReferences:N0}", "100%");
        table.AddRow("Unique Chunks", $"{uniqueChunks:N0}", $"{uniquePercentage:F1}%");
        table.AddRow("Reused Chunk References", $"{totalChunkReferences - uniqueChunks:N0}", $"{reusePercentage:F1}%");
        table.AddEmptyRow();
        table.AddRow("Total Bytes (logical)", $"{totalBytesLogical:N0}", "100%");
        table.AddRow("Unique Bytes (physical)", $"{totalBytesPhysical:N0}", $"{physicalPercentage:F1}%");
        table.AddRow("Bytes Saved", $"{savedBytes:N0}", $"{savingsPercentage:F1}%");

        AnsiConsole.Write(table);
        AnsiConsole.WriteLine();

        AnsiConsole.MarkupLine($"[green]Deduplication ratio: {deduplicationRatio:F2}x[/]");
        AnsiConsole.WriteLine();

        return 0;
    }
}
