/*
 * Request and reply records for synchronizing one location: a request holding the configuration,
 * then either completion or failure.
 */
using System.Collections.Immutable;
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.Destination.SynchronizeLocation;

#region Messages
public static class SynchronizeLocationMessages {
    public sealed record SynchronizeLocation(ISyncConfiguration Configuration);
    /// <summary>
    /// Errors are Guids rather than text; readable failure text travels in
    /// SynchronizeLocationFailed instead.
    /// </summary>
    public sealed record SynchronizeLocationCompleted(int DiffCount, ImmutableArray<Guid> Errors);
    public sealed record SynchronizeLocationFailed(string Error);
}
#endregion Messages
