using LorriNo.DirectoryState.Common;
using LorriNo.Sync.Client.Common.Domain;
using LorriNo.Sync.Synchronizer.Services.StateService.Dto;

namespace LorriNo.Sync.Client.Infrastructure.Extensions;

/// <summary>
/// I denne klassen sender vi verdier fra DTO til DirectoryState
/// Vi burde nok ha laget et eget Domain objekt for dette her, men da ville vi måtte ha hatt det private istedenfor vi viste bruken av interfacet.
/// Før denne klassen fantes så hadde vi mye liknende kode i flere metoder rundt på i koden. Denne er litt hacky skrevet med 2 metoder, 
/// men det holder med en så lenge dept ikke har noe i DTO som vi trenger som ikke finnes i SyncFileDto og SyncFolderDto.
/// </summary>
public static class DirectoryStateExtensions
{
    /// <summary>
    /// Copies the server revision listing into the given editable state: files of each level first,
    /// then each subfolder recursively, so the whole tree below the root is rebuilt. Entries
    /// already present are updated, not duplicated.
    /// </summary>
    public static void BuildState(this RevisionContent revisionContent, EditableDirectoryState directoryState)
    {
        if (directoryState == null)
        {
            throw new ArgumentNullException(nameof(directoryState));
        }

        foreach (var syncFileDto in revisionContent.Files)
        {
            // LastModification is converted to UtcDateTime, so the stored time is UTC whatever
            // offset the server sent.
            directoryState.AddOrUpdateFile(new DefaultFileState(syncFileDto.Name)
            {
                Size = syncFileDto.Size,
                BlobStoreFileId = syncFileDto.BlobStoreFileId,
                LastModificationTimeUtc = syncFileDto.LastModification.UtcDateTime
            });
        }

        foreach (var folder in revisionContent.Folders)
        {
            // The folder returned here is the child state; recursing into it keeps each file under
            // its own parent path.
            var updatedFolder = directoryState.AddOrUpdateFolder(folder.Name);
            BuildState(folder, updatedFolder);
        }
    }
    /// <summary>
    /// Same copy as the public overload, but starting from a nested folder; recursion ends at
    /// folders with no subfolders.
    /// </summary>
    private static void BuildState(this SyncFolderDto syncFolderDto, EditableDirectoryState directoryState)
    {
        if (directoryState == null)
        {
            throw new ArgumentNullException(nameof(directoryState));
        }

        foreach (var syncFileDto in syncFolderDto.Files)
        {
            directoryState.AddOrUpdateFile(new DefaultFileState(syncFileDto.Name)
            {
                Size = syncFileDto.Size,
                BlobStoreFileId = syncFileDto.BlobStoreFileId,
                LastModificationTimeUtc = syncFileDto.LastModification.UtcDateTime
            });
        }

        foreach (var folder in syncFolderDto.Folders)
        {
            var updatedFolder = directoryState.AddOrUpdateFolder(folder.Name);
            BuildState(folder, updatedFolder);
        }
    }
}
