using System.ComponentModel;
using LorriNo.Move.Client;
using LorriNo.Move.Client.Cli.Commands;
using LorriNo.Move.Client.Cli.Settings;
using LorriNo.Move.Client.Grpc;
using global::Grpc.Core;
using global::Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using Spectre.Console.Cli;

namespace LorriNo.Move.Client.Cli.Commands.Logs;

/// <summary>
/// <c>move-cli logs tail [--lines N] [--min-level LEVEL] --uri &lt;uri&gt;</c> — server-streaming
/// gRPC. Prints each <c>LogLine</c> as it arrives until the stream completes. A cancelled
/// stream (<c>RpcException</c> with status <c>Cancelled</c>) is treated as a clean exit.
/// Exit 0 on normal completion or cancellation; non-zero on any other failure.
/// </summary>
public sealed class LogsTailSettings : ClientSettings
{
    [Description("Number of trailing lines to return.")]
    [CommandOption("--lines")]
    [DefaultValue(100)]
    public int Lines { get; init; }

    [Description("Minimum level: Trace, Debug, Information, Warning, Error, Critical.")]
    [CommandOption("--min-level")]
    [DefaultValue("Information")]
    public string MinLevel { get; init; } = "Information";
}

public sealed class LogsTailCommand : AsyncCommand<LogsTailSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, LogsTailSettings settings)
    {
        try
        {
            // Parsing is case-insensitive, so "warning" and "Warning" both work, and unknown names
            // fail before any connection is opened.
            if (!Enum.TryParse<LogLevel>(settings.MinLevel, ignoreCase: true, out var minLevel))
            {
                // Throwing inside the try routes this into the generic handler, which prints it
                // and exits 1.
                throw new ArgumentException(
                    $"Unknown log level '{settings.MinLevel}'. Expected one of: {string.Join(", ", Enum.GetNames<LogLevel>())}.");
            }

            using var channel = ClientFactory.CreateChannel(settings.Uri);
            var svc = new MoveClientCli.MoveClientCliClient(channel);
            // Disposing the call at scope exit cancels the stream if the loop stops early on an
            // exception.
            using var call = svc.TailLogs(new TailLogsRequest
            {
                Lines       = settings.Lines,
                MinSeverity = (int)minLevel
            });

            // The loop ends only when the server completes the stream; output is written line by
            // line as messages arrive.
            await foreach (var line in call.ResponseStream.ReadAllAsync())
            {
                Console.WriteLine(line.Message);
            }

            return (int)ReturnValues.Success;
        }
        catch (OperationCanceledException)
        {
            // Cancellation during stream read — treated as a clean exit.
            return (int)ReturnValues.Success;
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled)
        {
            // Cancelled mid-stream — clean exit.
            return (int)ReturnValues.Success;
        }
        catch (Exception ex)
        {
            // Any other status, such as Unavailable or DeadlineExceeded, is reported on stderr
            // with exit code 1.
            Console.Error.WriteLine($"Error: {ex.Message}");
            return (int)ReturnValues.Failure;
        }
    }
}
