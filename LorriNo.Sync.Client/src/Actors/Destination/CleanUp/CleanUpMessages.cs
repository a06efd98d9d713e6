/*
 * The clean-up request carries the sync configuration; completion carries no data, and failure
 * carries only an error string.
 */
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.Destination.CleanUp;

public static class CleanUpMessages
{
    public sealed record CleanUp(
        ISyncConfiguration Configuration);

    public sealed record CleanUpComplete();
    public sealed record CleanUpFailed(string Error);
}
