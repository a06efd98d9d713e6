using System.ComponentModel;
using LorriNo.Move.Client;
using LorriNo.Move.Client.Cli.Commands;
using LorriNo.Move.Client.Cli.Settings;
using LorriNo.Move.Client.Grpc;
using global::Grpc.Net.Client;
using Spectre.Console.Cli;

namespace LorriNo.Move.Client.Cli.Commands.Transfers;

/// <summary>
/// <c>move-cli transfers cancel &lt;packageGuid&gt; --uri &lt;uri&gt;</c> — unary gRPC asking
/// Move.Client to cancel an in-flight package. Prints the server's message and exits 0/1 based
/// on the server's boolean.
/// </summary>
public sealed class TransfersCancelSettings : ClientSettings
{
    /// <summary>
    /// Taken as a raw string and checked by Guid.TryParse before use, so any text the parser
    /// accepts goes out unchanged.
    /// </summary>
    [Description("GUID of the package to cancel.")]
    [CommandArgument(0, "<packageGuid>")]
    public required string PackageGuid { get; init; }
}

public sealed class TransfersCancelCommand : AsyncCommand<TransfersCancelSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, TransfersCancelSettings settings)
    {
        // Validate the GUID client-side so a typo surfaces immediately with a clear message
        // rather than round-tripping through the server and returning Cancelled=false.
        if (!Guid.TryParse(settings.PackageGuid, out _))
        {
            // Exits 1 before a channel is created, so an invalid argument never contacts the
            // server.
            Console.Error.WriteLine($"Invalid GUID: {settings.PackageGuid}");
            return (int)ReturnValues.Failure;
        }

        try
        {
            using var channel = ClientFactory.CreateChannel(settings.Uri);
            var svc = new MoveClientCli.MoveClientCliClient(channel);
            // The original string, not the parsed Guid, is sent, so the server sees exactly what
            // the operator typed.
            var resp = await svc.CancelTransferAsync(new CancelTransferRequest
            {
                PackageGuid = settings.PackageGuid
            });

            // Exit status follows the server's Cancelled flag, not just whether the call
            // completed.
            if (resp.Cancelled)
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
