using LorriNo.Move.Client;
using LorriNo.Move.Client.Cli.Commands;
using LorriNo.Move.Client.Cli.Settings;
using LorriNo.Move.Client.Grpc;
using global::Grpc.Net.Client;
using Spectre.Console.Cli;

namespace LorriNo.Move.Client.Cli.Commands.WebSocket;

/// <summary>
/// <c>move-cli websocket-reconnect --uri &lt;uri&gt;</c> — unary gRPC asking Move.Client to drop the
/// WebSocket and reconnect. Prints the server's message and exits 0 on
/// <c>Triggered=true</c>; exits 1 otherwise.
/// </summary>
public sealed class WebSocketReconnectCommand : AsyncCommand<ClientSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, ClientSettings settings)
    {
        try
        {
            using var channel = ClientFactory.CreateChannel(settings.Uri);
            var svc = new MoveClientCli.MoveClientCliClient(channel);
            var resp = await svc.ReconnectWebSocketAsync(new ReconnectRequest());

            // Success depends only on the server's Triggered flag; a completed call with Triggered
            // false still exits 1.
            if (resp.Triggered)
            {
                Console.WriteLine(resp.Message);
                return (int)ReturnValues.Success;
            }

            // The server message goes to stderr on refusal so stdout holds output only when the
            // reconnect was triggered.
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
