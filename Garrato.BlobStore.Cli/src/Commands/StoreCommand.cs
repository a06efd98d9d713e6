/*
 * Uploads a single file, or every file in a directory, to the blob store and prints the
 * deduplication report the server returns. ExecuteAsync checks the path's attributes to pick
 * HandleFile or HandleFolder, and both end in StoreFileWithProgress. That method opens its own
 * client, streams the file, pushes the new blob when --sync is set and prints the counts. In
 * folder mode files are processed concurrently, up to Parallelism at a time, so console lines from
 * different files can interleave.
 */
using System.ComponentModel;
using System.Diagnostics;
using Garrato.BlobStore.Cli.Settings;
using Humanizer;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands;

public class StoreSettings : ClientSettings
{
    [CommandArgument(0, "<FilePath>")]
    [Description("The file to store.")]
    public string Path { get; init; }

    [CommandOption("--recursive")]
    [Description("Recursively store files in directories. Only applies if the path is a directory")]
    public bool Recursive { get; init; }

    [CommandOption("--sync")]
    [Description("Sync the file after storing.")]
    public bool Sync { get; init; }

    /// <summary>
    /// With the default of 1, a folder is stored one file at a time.
    /// </summary>
    [CommandOption("--parallelism")]
    [Description(
        "The number of parallel operations to perform. Default is 1. Only applies if the path is a directory."
    )]
    public int Parallelism { get; init; } = 1;
}

public sealed class StoreCommand : AsyncCommand<StoreSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, StoreSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings.Uri);
        ArgumentNullException.ThrowIfNull(settings.Path);
        // File.GetAttributes throws if the path does not exist, so a bad path ends the command
        // before any upload.
        var isDirectory = (File.GetAttributes(settings.Path) & FileAttributes.Directory) == FileAttributes.Directory;
        if (isDirectory)
        {
            await HandleFolder(settings);
        }
        else
        {
            await HandleFile(settings);
        }

        return 0;
    }

    private async Task HandleFile(StoreSettings settings)
    {
        var fileInfo = new FileInfo(settings.Path);
        await StoreFileWithProgress(settings, fileInfo);
    }

    private async Task HandleFolder(StoreSettings settings)
    {
        var dirInfo = new DirectoryInfo(settings.Path);
        // ParallelOptions rejects 0 and values below -1 with ArgumentOutOfRangeException, while -1
        // removes the limit.
        var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = settings.Parallelism };
        // Without --recursive, only files directly in the folder are stored and subfolders are
        // skipped.
        var searchOption = settings.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        await Parallel.ForEachAsync(
            dirInfo.EnumerateFiles("*.*", searchOption),
            parallelOptions,
            async (fileInfo, _) =>
            {
                await StoreFileWithProgress(settings, fileInfo);
            }
        );
    }

    private static async Task StoreFileWithProgress(StoreSettings settings, FileInfo fileInfo)
    {
        var stopwatch = new Stopwatch();
        stopwatch.Start();

        // A new client and channel is created for each file, so parallel uploads do not share one
        // client object.
        var client = ClientFactory.CreateClient(settings.Uri);
        AnsiConsole.MarkupLine(
            $"Storing file [yellow]{Markup.Escape(fileInfo.FullName)}[/] ({fileInfo.Length.Bytes()})."
        );

        await using var stream = fileInfo.OpenRead();
        var report = await client.StoreFile(stream, Guid.NewGuid());
        AnsiConsole.MarkupLine(
            $"Stored file [yellow]{Markup.Escape(fileInfo.FullName)}[/] ({fileInfo.Length.Bytes()}). Operation took [yellow]{stopwatch.Elapsed.Humanize()}[/]"
        );

        if (settings.Sync)
        {
            AnsiConsole.MarkupLine(
                $"Syncing file [yellow]{Markup.Escape(fileInfo.FullName)}[/] ({fileInfo.Length.Bytes()})."
            );
            // Reset and Start restart the clock so the sync time is reported apart from the store
            // time.
            stopwatch.Reset();
            stopwatch.Start();
            // Push returns an async sequence, which is drained with an empty loop so the push runs
            // to completion; its items are discarded.
            await foreach (var _ in client.Push(report.BlobStoreId, Guid.NewGuid())) { }
            stopwatch.Stop();
            AnsiConsole.MarkupLine(
                $"Synced file [yellow]{Markup.Escape(fileInfo.FullName)}[/] ({fileInfo.Length.Bytes()}). Operation took [yellow]{stopwatch.Elapsed.Humanize()}[/]"
            );
        }

        stopwatch.Stop();

        if (report is not null)
        {
            AnsiConsole.MarkupLine(
                $"Blob store Id: [green]{report.BlobStoreId}[/]"
            );
            AnsiConsole.WriteLine();
            AnsiConsole.WriteLine($"TotalSize: {report.TotalSize.Bytes().Humanize()}");
            AnsiConsole.WriteLine($"DuplicatedBytes: {report.DuplicatedBytes.Bytes().Humanize()}");
            AnsiConsole.WriteLine($"StoredSize: {report.StoredSize.Bytes().Humanize()}");
            AnsiConsole.WriteLine($"TotalChunks: {report.TotalChunks:N0}");
            AnsiConsole.WriteLine($"DuplicatedChunks: {report.DuplicatedChunks:N0}");
            AnsiConsole.WriteLine($"StoredChunks: {report.StoredChunks:N0}");
            AnsiConsole.WriteLine();
        }
    }
}
