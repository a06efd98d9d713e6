using LorriNo.Move.Client;
using LorriNo.Move.Client.Cli.Common;
using LorriNo.Move.Client.Cli.Settings;
using LorriNo.Move.Client.Grpc;
using global::Grpc.Net.Client;
using Spectre.Console.Cli;

namespace LorriNo.Move.Client.Cli.Commands;

/// <summary>
/// <c>move-cli status --uri &lt;uri&gt;</c> — unary gRPC against <c>MoveClientCli.GetStatus</c>.
/// Prints aggregated runtime state (auth, configs, packages, version, client URL)
/// as a two-column ASCII table. Exit codes: 0 success, 1 any failure.
/// </summary>
public sealed class StatusCommand : AsyncCommand<ClientSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, ClientSettings settings)
    {
        try
        {
            using var channel = ClientFactory.CreateChannel(settings.Uri);
            var svc = new MoveClientCli.MoveClientCliClient(channel);
            // The channel is disposed when the try block exits, so the response must be fully read
            // inside it.
            var resp = await svc.GetStatusAsync(new StatusRequest());

            // Each row is a label and value pair; booleans and counts print via ToString, e.g.
            // "True" or "12".
            var rows = new[]
            {
                new[] { "Version", resp.Version },
                new[] { "Auth available", resp.AuthAvailable.ToString() },
                new[] { "Source configs (enabled)", resp.SourceConfigs.ToString() },
                new[] { "Destination configs (enabled)", resp.DestinationConfigs.ToString() },
                new[] { "Packages in progress", resp.PackagesInProgress.ToString() },
                new[] { "Packages finished", resp.PackagesFinished.ToString() },
                new[] { "Packages with errors", resp.PackagesWithErrors.ToString() },
                new[] { "Client URL", resp.ClientUrl }
            };
            // The two-column layout keeps each field on its own line, so a single value can be
            // grepped by label.
            ConsoleTable.Write(new[] { "Field", "Value" }, rows);
            return (int)ReturnValues.Success;
        }
        catch (Exception ex)
        {
            // Status has no command-specific output beyond the table — emit a single stderr line
            // and a non-zero exit, no stdout noise.
            Console.Error.WriteLine($"Error: {ex.Message}");
            // Any failure, including connection refusal or a gRPC status error, collapses to exit
            // code 1 with its message on stderr.
            return (int)ReturnValues.Failure;
        }
    }
}
