/*
 * Record messages for fetching the folder structure: a request holding only the configuration,
 * answered by a list of items or an error text.
 */
namespace LorriNo.Sync.Client.Actors.Destination.FetchFolderStructure;

using LorriNo.Sync.Client.Common;
using System.Collections.Immutable;

public static class FetchFolderStructureMessages
{
    public sealed record FetchFolderStructure(ISyncConfiguration Configuration); 
    public sealed record FetchFolderStructureComplete(ImmutableArray<FolderStructureItem> FolderStructureItems);
    public sealed record FetchFolderStructureFailed(string Error);
}
