/*
 * Defines a parameterless Run record that implements the ISourceTaskMessages interface.
 */
namespace LorriNo.Sync.Client.Actors.Source;

public static class SourceTaskMessages
{
    public sealed record Run() : ISourceTaskMessages;
}
