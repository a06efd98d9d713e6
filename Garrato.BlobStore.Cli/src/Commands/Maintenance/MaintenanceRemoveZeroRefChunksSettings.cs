/*
 * Client settings plus a --force switch, false when omitted, for the command that removes
 * zero-reference-count chunks.
 */
using System.ComponentModel;

using Garrato.BlobStore.Cli.Commands.Maintenance;
using Garrato.BlobStore.Cli.Settings;

using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Maintenance;

public class MaintenanceRemoveZeroRefChunksSettings : ClientSettings
{
	[CommandOption("--force")]
	[Description("Force a delete of all chunks with zero reference count.")]
	public bool Force { get; init; }
}
