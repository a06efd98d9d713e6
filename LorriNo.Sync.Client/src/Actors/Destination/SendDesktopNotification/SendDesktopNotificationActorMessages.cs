/*
 * Request, completion and failure messages for sending a desktop notification about folder update
 * results.
 */
#nullable enable

using LorriNo.Sync.Client.Common;
using System.Collections.Immutable;

namespace LorriNo.Sync.Client.Actors.Destination.SendDesktopNotification;

public static class SendDesktopNotificationActorMessages
{
    public sealed record SendDesktopNotification(ISyncConfiguration Configuration, ImmutableArray<FolderStateWriterResult> UpdateDestinationFolderResults);
    public sealed record SendDesktopNotificationComplete;
    /// <summary>
    /// The failure reply carries its reason as text, while completion carries no data.
    /// </summary>
    public sealed record SendDesktopNotificationFailed(string Error);
}
