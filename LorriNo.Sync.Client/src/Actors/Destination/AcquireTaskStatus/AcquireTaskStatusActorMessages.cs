/*
 * Immutable messages for a task-status request that carries the sync configuration, answered
 * either by a destination-state result or by an error string.
 */
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;

namespace LorriNo.Sync.Client.Actors.Destination.AcquireTaskStatus;

public static class AcquireTaskStatusActorMessages
{
    public sealed record AcquireTaskStatus(
        ISyncConfiguration Configuration)
    {
    }

    public sealed record AcquireTaskStatusComplete(
        DestinationState DestinationState)
    {
    }

    public sealed record AcquireTaskStatusFailed(
        string Error)
    {
    }
}
