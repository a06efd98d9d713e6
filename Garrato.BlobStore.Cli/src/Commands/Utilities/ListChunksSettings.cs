/*
 * Options for listing the chunks of one blob, chosen by id or by top key with a level, with an
 * optional file to write the result to.
 */
using System.ComponentModel;
using Garrato.BlobStore.Cli.Settings;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Utilities;

public class ListChunksSettings : ClientSettings
{
    [CommandOption("-i|--id")]
    [Description("The id of the blob to get information about.")]
    public Guid? BlobId { get; set; }

    [CommandOption("-t|--top")]
    [Description("The top key of the blob to get information about.")]
    public string? TopKey { get; set; }

    /// <summary>
    /// Level is not nullable, so an omitted -l cannot be told apart from an explicit 0.
    /// </summary>
    [CommandOption("-l|--level")]
    [Description("The level of the top key (MUST be specified if -t is specified).")]
    public short Level { get; set; }

    [CommandOption("-o|--output")]
    [Description("The output file to write the information to.")]
    public FileInfo? Output { get; set; }
}
