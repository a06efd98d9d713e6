/*
 * Request and reply records for updating a destination folder: the request pairs a configuration
 * with folder structure items, and the reply carries either folder state writer results or a
 * failure string.
 */
using System.Collections.Immutable;
using LorriNo.DirectoryState.Common;
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.Destination.UpdateDestinationFolder;

#region Messages

public static class UpdateDestinationFolderActorMessages {
    public sealed record UpdateDestinationFolder(ISyncConfiguration Configuration,
        ImmutableArray<FolderStructureItem> FolderStructureItems);

    /// <summary>
    /// Record equality compares this ImmutableArray by its underlying array reference, not element
    /// by element.
    /// </summary>
    public sealed record UpdateDestinationFolderCompleted(ImmutableArray<FolderStateWriterResult> UpdateDestinationFolderResults);

    public sealed record UpdateDestinationFolderFailed(string Error);
}

#endregion Messages
