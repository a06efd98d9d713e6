/*
 * Entry point of the command-line tool: it registers each Spectre.Console.Cli command under either
 * a top-level verb or a named branch, then hands the raw arguments to the command app, whose
 * integer result becomes the process exit code.
 */
using LorriNo.Move.Client.Cli.Commands;
using LorriNo.Move.Client.Cli.Commands.Configs;
using LorriNo.Move.Client.Cli.Commands.Errors;
using LorriNo.Move.Client.Cli.Commands.Logs;
using LorriNo.Move.Client.Cli.Commands.Packages;
using LorriNo.Move.Client.Cli.Commands.Transfers;
using LorriNo.Move.Client.Cli.Commands.WebSocket;
using Spectre.Console.Cli;
using System.Threading.Tasks;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // No default command is set, so the user must name a verb for any command to run.
        var app = new CommandApp();
        app.Configure(configure =>
        {
            // This name is the one shown in help and usage text.
            configure.SetApplicationName("LorriNo.Move.Client.Cli");

            // WithExample arrays appear only in the help output; they are not run or checked
            // against the command's settings.
            configure.AddCommand<StatusCommand>("status")
                .WithDescription("Show service, config, and package status.")
                .WithExample(new[] { "status" });

            // AddBranch groups subcommands under a first word, so "configs reload" routes to
            // ConfigsReloadCommand; even a branch that has one command, such as "packages", still
            // needs its second word.
            configure.AddBranch("configs", cfg =>
            {
                cfg.AddCommand<ConfigsListCommand>("list")
                    .WithDescription("List configured move tasks.")
                    .WithExample(new[] { "configs", "list" });
                cfg.AddCommand<ConfigsReloadCommand>("reload")
                    .WithDescription("Force a configuration poll so newly created tasks are picked up immediately.")
                    .WithExample(new[] { "configs", "reload" });
            });

            configure.AddBranch("packages", pkg =>
            {
                pkg.AddCommand<PackagesListCommand>("list")
                    .WithDescription("List packages tracked by the client.")
                    .WithExample(new[] { "packages", "list", "--state", "InProgress" });
            });

            configure.AddBranch("transfers", tr =>
            {
                tr.AddCommand<TransfersCancelCommand>("cancel")
                    .WithDescription("Cancel an in-flight upload or download by package GUID.")
                    .WithExample(new[] { "transfers", "cancel", "00000000-0000-0000-0000-000000000000" });
            });

            configure.AddBranch("errors", err =>
            {
                err.AddCommand<ErrorsListCommand>("list")
                    .WithDescription("List recent task errors and error files.")
                    .WithExample(new[] { "errors", "list" });
            });

            configure.AddBranch("logs", log =>
            {
                log.AddCommand<LogsTailCommand>("tail")
                    .WithDescription("Tail the latest Move-Client log file.")
                    .WithExample(new[] { "logs", "tail", "--lines", "200", "--min-level", "Warning" });
            });

            configure.AddBranch("websocket", ws =>
            {
                ws.AddCommand<WebSocketReconnectCommand>("reconnect")
                    .WithDescription("Force the auth token to refresh so the next WebSocket attempt re-authenticates.")
                    .WithExample(new[] { "websocket", "reconnect" });
            });
        });

        // RunAsync parses args, picks the matching command, and returns that command's result,
        // which Main passes back unchanged as the exit code.
        return await app.RunAsync(args);
    }
}
