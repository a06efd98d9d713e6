/*
 * Computes HashingTools.CreateHashOfHash for the value given with -h and prints both the input and
 * the result; it makes no server call.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Garrato.BlobStore.Cli.Commands.Utilities;

public class HashOfHashSettings : CommandSettings
{
    [CommandOption("-h|--hash")]
    [Description("The value to hash.")]
    public string? Hash { get; init; }
}

public sealed class HashOfHashCommand : Command<HashOfHashSettings>
{
    public override int Execute(CommandContext context, HashOfHashSettings ofHashSettings)
    {
        // Without -h the command throws ArgumentNullException before any hashing, so nothing is
        // printed.
        ArgumentNullException.ThrowIfNull(ofHashSettings.Hash);
        var convertedHash = HashingTools.CreateHashOfHash(ofHashSettings.Hash);
        AnsiConsole.MarkupLine(
            $"Hash of hash of hash of [Yellow]{ofHashSettings.Hash}[/] is [Green]{convertedHash}[/]"
        );
        return 0;
    }
}
