/*
 * Fetches packages using a state filter and a row cap, then prints them as one ConsoleTable. The
 * `--state` value is sent as the raw string, with no client-side check against the listed values.
 * The `--max` value also goes through unchanged, so all filtering and limiting happen on the
 * server. Any exception gives one "Error:" line on stderr and exit 1.
 */
using System.ComponentModel;
using LorriNo.Move.Client;
using LorriNo.Move.Client.Cli.Commands;
using LorriNo.Move.Client.Cli.Common;
using LorriNo.Move.Client.Cli.Settings;
using LorriNo.Move.Client.Grpc;
using global::Grpc.Net.Client;
using Spectre.Console.Cli;

namespace LorriNo.Move.Client.Cli.Commands.Packages;

/// <summary>
/// <c>move-cli packages list [--state all|InProgress|finished|errors] [--max N]
/// --uri &lt;uri&gt;</c> — unary gRPC against <c>MoveClientCli.ListPackages</c>. Renders an eight-
/// column ASCII table: GUID, id, timestamp, flags (Meta/Data), file counts, acknowledgement.
/// Exit code 0 on success even when the server has nothing to report.
/// </summary>
public sealed class PackagesListSettings : ClientSettings
{
    /// <summary>
    /// Sent verbatim as StateFilter, so its accepted spellings and case are whatever the server
    /// accepts.
    /// </summary>
    [Description("State filter: all | InProgress | finished | errors")]
    [CommandOption("--state")]
    [DefaultValue("all")]
    public string State { get; init; } = "all";

    [Description("Max rows to return.")]
    [CommandOption("--max")]
    [DefaultValue(50)]
    public int Max { get; init; }
}

public sealed class PackagesListCommand : AsyncCommand<PackagesListSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, PackagesListSettings settings)
    {
        try
        {
            using var channel = ClientFactory.CreateChannel(settings.Uri);
            var svc = new MoveClientCli.MoveClientCliClient(channel);
            var resp = await svc.ListPackagesAsync(new ListPackagesRequest
            {
                StateFilter = settings.State,
                Max         = settings.Max
            });

            var rows = new List<IReadOnlyList<string>>(resp.Packages.Count);
            foreach (var p in resp.Packages)
            {
                // Flags print as True or False and counts as plain integers. Cell order must match
                // the eight headers below.
                rows.Add(new[]
                {
                    p.Guid,
                    p.LorriNoId,
                    p.TimestampUtc,
                    p.FinishedUploadingMetadata.ToString(),
                    p.FinishedDownloading.ToString(),
                    p.FileCount.ToString(),
                    p.ErrorFileCount.ToString(),
                    p.AcknowledgedStatus
                });
            }
            // ConsoleTable sizes each column to its longest header or cell and leaves the last
            // column, Ack, unpadded.
            ConsoleTable.Write(
                new[] { "Guid", "LorriNoId", "Timestamp", "UploadedMeta", "Downloaded", "Files", "Errors", "Ack" },
                rows);
            return (int)ReturnValues.Success;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error: {ex.Message}");
            return (int)ReturnValues.Failure;
        }
    }
}
