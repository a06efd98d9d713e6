/*
 * ClientSettings adds a --uri option with a local default to every command that talks to the
 * server. The abstract SyncSettings extends it with an optional blob id and a --force flag for the
 * sync commands.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Settings;

public class ClientSettings : CommandSettings
{
    [CommandOption("--uri")]
    [Description("The URI of the blob store.")]
    [DefaultValue("http://localhost:5003")]
    public required Uri Uri { get; init; }
}

public abstract class SyncSettings : ClientSettings
{
    [Description("The blob store id of the file to synchronize.")]
    [CommandOption("-i|--blob-store-id")]
    public Guid? BlobId { get; init; }

    [CommandOption("--force")]
    [Description("Force a full sync.")]
    public bool Force { get; init; }
}
