using System.ComponentModel;
using Spectre.Console.Cli;

namespace LorriNo.Move.Client.Cli.Settings;

/// <summary>
/// Base settings for every subcommand that talks to a running Move.Client. Carries the gRPC
/// endpoint URI via <c>--uri</c>, defaulting to the local endpoint. Subclasses add
/// command-specific flags that layer on top.
/// </summary>
public class ClientSettings : CommandSettings
{
    /// <summary>
    /// The default applies only when --uri is omitted; an explicit value replaces the whole URI,
    /// scheme and port included.
    /// </summary>
    [Description("The URI of the Move.Client gRPC endpoint.")]
    [CommandOption("--uri")]
    public Uri Uri { get; init; } = new("http://localhost:5281");
}
