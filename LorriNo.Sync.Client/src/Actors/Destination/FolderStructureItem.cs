/*
 * An entry pairing a folder-structure path with the id of its blob.
 */
namespace LorriNo.Sync.Client.Actors.Destination;

public sealed record FolderStructureItem(string Path, Guid BlobStoreId);
