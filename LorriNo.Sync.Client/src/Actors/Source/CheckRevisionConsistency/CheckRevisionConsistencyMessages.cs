/*
 * Message records for a revision consistency check: a configuration-carrying request, a completion
 * whose StateReplaced flag defaults to false, and a failure carrying an error string.
 */
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.Source.CheckRevisionConsistency;

public static class CheckRevisionConsistencyMessages
{
    public sealed record CheckRevisionConsistency(ISyncConfiguration Configuration);

    public sealed record CheckRevisionConsistencyCompleted(bool StateReplaced = false);

    public sealed record CheckRevisionConsistencyFailed(string Error);
}
