/*
 * Implements two subcommands that share the `--uri` endpoint from ClientSettings: listing configs
 * and asking the server to reload them. Each command opens its own channel through ClientFactory
 * and makes one unary call. The list command prints rows through ConsoleTable. The reload command
 * writes the server message to stdout or stderr depending on its Success flag. Any thrown
 * exception, whether transport or RpcException, becomes one "Error:" line on stderr and exit code
 * 1.
 */
using System.ComponentModel;
using LorriNo.Move.Client;
using LorriNo.Move.Client.Cli.Commands;
using LorriNo.Move.Client.Cli.Common;
using LorriNo.Move.Client.Cli.Settings;
using LorriNo.Move.Client.Grpc;
using global::Grpc.Net.Client;
using Spectre.Console.Cli;

namespace LorriNo.Move.Client.Cli.Commands.Configs;

/// <summary>
/// <c>move-cli configs list [--include-disabled] --uri &lt;uri&gt;</c> — unary gRPC against
/// <c>MoveClientCli.ListConfigs</c>. Prints Guid / Name / Location / Role / Disabled /
/// LocationType as a six-column ASCII table.
/// </summary>
public sealed class ConfigsListSettings : ClientSettings
{
    [Description("Include disabled configs in the output.")]
    [CommandOption("--include-disabled")]
    [DefaultValue(false)]
    public bool IncludeDisabled { get; init; }
}

public sealed class ConfigsListCommand : AsyncCommand<ConfigsListSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, ConfigsListSettings settings)
    {
        try
        {
            // The `using` disposes the channel when control leaves the try block, whether it
            // leaves normally or through the catch.
            using var channel = ClientFactory.CreateChannel(settings.Uri);
            var svc = new MoveClientCli.MoveClientCliClient(channel);
            var resp = await svc.ListConfigsAsync(new ListConfigsRequest { IncludeDisabled = settings.IncludeDisabled });

            // If the server returns no configs, the header and dashed separator rows still print
            // and the exit code is 0.
            var rows = new List<IReadOnlyList<string>>(resp.Configs.Count);
            foreach (var c in resp.Configs)
            {
                // Cell order must match the six headers passed to ConsoleTable.Write below.
                // IsSource prints as "Source" or "Destination", and Disabled prints as True or
                // False.
                rows.Add(new[]
                {
                    c.Guid,
                    c.Name,
                    c.Location,
                    c.IsSource ? "Source" : "Destination",
                    c.Disabled.ToString(),
                    c.SourceLocationType
                });
            }
            ConsoleTable.Write(new[] { "Guid", "Name", "Location", "Role", "Disabled", "LocationType" }, rows);
            return (int)ReturnValues.Success;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error: {ex.Message}");
            return (int)ReturnValues.Failure;
        }
    }
}

/// <summary>
/// <c>move-cli configs reload --uri &lt;uri&gt;</c> — unary gRPC asking Move.Client to reload
/// its configs. Prints the server message; exits 0 only on success.
/// </summary>
public sealed class ConfigsReloadCommand : AsyncCommand<ClientSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, ClientSettings settings)
    {
        try
        {
            using var channel = ClientFactory.CreateChannel(settings.Uri);
            var svc = new MoveClientCli.MoveClientCliClient(channel);
            var resp = await svc.ReloadConfigsAsync(new ReloadConfigsRequest());
            // A reply with Success false does not throw, but it still ends with the message on
            // stderr and exit code 1.
            if (resp.Success)
            {
                Console.WriteLine(resp.Message);
                return (int)ReturnValues.Success;
            }
            Console.Error.WriteLine(resp.Message);
            return (int)ReturnValues.Failure;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error: {ex.Message}");
            return (int)ReturnValues.Failure;
        }
    }
}
