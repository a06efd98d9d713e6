/*
 * Extends the sync command settings with a --verify switch, which stays false unless it is passed
 * on the command line.
 */
using System.ComponentModel;

using Garrato.BlobStore.Cli.Settings;

using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Sync;

public class SyncPullSettings : SyncSettings
{
    [Description("Verifies that the chunks exists on the client.")]
    [CommandOption("--verify")]
    public bool Verify { get; init; } = false;
}
