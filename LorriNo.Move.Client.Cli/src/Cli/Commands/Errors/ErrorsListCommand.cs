/*
 * Fetches recent task errors and error files in one unary call and prints them as two titled
 * ConsoleTable blocks. The `--max` value travels unchanged in the request. The command exits 0
 * once both tables have printed, even if both are empty. Any exception gives one "Error:" line on
 * stderr and exit 1.
 */
using System.ComponentModel;
using LorriNo.Move.Client;
using LorriNo.Move.Client.Cli.Commands;
using LorriNo.Move.Client.Cli.Common;
using LorriNo.Move.Client.Cli.Settings;
using LorriNo.Move.Client.Grpc;
using global::Grpc.Net.Client;
using Spectre.Console.Cli;

namespace LorriNo.Move.Client.Cli.Commands.Errors;

/// <summary>
/// <c>move-cli errors list [--max N] --uri &lt;uri&gt;</c> — unary gRPC against
/// <c>MoveClientCli.ListErrors</c>. Renders two tables: Task errors, then Error files.
/// Any max is accepted client-side and passed to the server as is.
/// </summary>
public sealed class ErrorsListSettings : ClientSettings
{
    [Description("Max rows to return per category.")]
    [CommandOption("--max")]
    [DefaultValue(50)]
    public int Max { get; init; }
}

public sealed class ErrorsListCommand : AsyncCommand<ErrorsListSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, ErrorsListSettings settings)
    {
        try
        {
            using var channel = ClientFactory.CreateChannel(settings.Uri);
            var svc = new MoveClientCli.MoveClientCliClient(channel);
            var resp = await svc.ListErrorsAsync(new ListErrorsRequest { Max = settings.Max });

            var taskRows = new List<IReadOnlyList<string>>(resp.TaskErrors.Count);
            foreach (var t in resp.TaskErrors)
            {
                // Timestamps, config IDs and codes are printed exactly as the server sent them.
                // IsSource prints as True or False.
                taskRows.Add(new[] { t.TimestampUtc, t.ConfigId, t.ErrorCode, t.IsSource.ToString(), t.ErrorText });
            }
            ConsoleTable.Write("Task errors",
                new[] { "Timestamp", "ConfigId", "Code", "Source?", "Text" },
                taskRows);

            // The blank line keeps the "Error files" title from running straight on from the last
            // task-error row.
            Console.WriteLine();

            var fileRows = new List<IReadOnlyList<string>>(resp.ErrorFiles.Count);
            foreach (var f in resp.ErrorFiles)
            {
                // These rows have four cells, matching the four headers below; this table has no
                // ConfigId or Source? column.
                fileRows.Add(new[] { f.TimestampUtc, f.FileName, f.ErrorCode, f.ErrorText });
            }
            ConsoleTable.Write("Error files",
                new[] { "Timestamp", "File", "Code", "Text" },
                fileRows);

            return (int)ReturnValues.Success;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error: {ex.Message}");
            return (int)ReturnValues.Failure;
        }
    }
}
