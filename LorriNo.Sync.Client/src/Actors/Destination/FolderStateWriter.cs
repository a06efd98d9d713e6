/*
 * Applies a target directory state to a destination folder and returns one result per change.
 * ApplyState reads the folder's current state, diffs it against the target, and passes each change
 * to FileSystemWorker. Folders are created or deleted. Files are rewritten from the retrieve
 * service or deleted. When a file's old content is replaced or removed, its blob is also deleted
 * from the store. The file-system helper, the folder path and the path-to-blob lookup built from
 * the folder structure items are shared by every change of one run.
 */
using LanvoTec.IO.FileSystem;
using LanvoTec.IO.FileSystem.Samba;
using LorriNo.DirectoryState.Common;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.FolderMonitor.FileSystem;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Rest.v2;
using Microsoft.Extensions.Logging;
using SMBLibrary;
using System.Collections.Concurrent;

namespace LorriNo.Sync.Client.Actors.Destination;

public class FolderStateWriter : IFolderStateWriter
{
    private readonly IFileSystemHelperFactoryResolver _systemHelperFactoryResolver;
    private readonly IStoreService _storeService;
    private readonly SyncContext _syncContext;

    public FolderStateWriter(IFileSystemHelperFactoryResolver systemHelperFactoryResolver, IStoreService storeService, SyncContext syncContext)
    {
        _systemHelperFactoryResolver = systemHelperFactoryResolver;
        _storeService = storeService;
        _syncContext = syncContext;
    }

    /// <summary>
    /// Errors from a single change are turned into a failed result rather than thrown. Errors from
    /// resolving the helper, reading the current state or diffing happen before the loop and
    /// propagate to the caller.
    /// </summary>
    public async Task<IEnumerable<FolderStateWriterResult>> ApplyState(ISyncConfiguration configuration, IDirectoryState newState, IReadOnlyCollection<FolderStructureItem> folderStructureItems, IRetrieveService retrieveService, ILogger logger, CancellationToken cancellationToken)
    {
        var output = new List<FolderStateWriterResult>();
        // A single helper serves both the current-state read and every change, and it is disposed
        // when ApplyState returns or throws.
        await using var fileSystemHelper = _systemHelperFactoryResolver.Resolve(configuration).Create();
        var currentState = await GetCurrentState(configuration.FullPath(), fileSystemHelper, cancellationToken);
        var fs = new FileSystemWorker(configuration.FullPath(), fileSystemHelper, _storeService, _syncContext);

        // Paths are trimmed of leading and trailing backslashes only. For duplicate paths the last
        // item wins: two items for "/a.txt" with ids X then Y give "/a.txt" → Y.
        var dict = folderStructureItems
            .GroupBy(i => i.Path.Trim('\\'))
            .ToDictionary(g => g.Key, g => g.Last().BlobStoreId);

        // The diff runs from the folder's current state to the new state, so each change is a step
        // that moves the destination toward newState.
        var changes = currentState.Diff(newState);

        foreach (var change in changes)
        {
            var result = new FolderStateWriterResult(change.Path, change.ChangeType);
            // A failure is recorded on that change's result and the loop goes on, so one bad file
            // never stops the others; only a cancellation of the run ends the loop.
            try
            {
                await fs.HandleChange(change, dict, retrieveService, logger, cancellationToken);
                result.Ok();

                logger.LogInformation(
                    "Successfully updated destination folder; Path: {FullPath} ChangeType: {ChangeType}",
                    change.Path.FullPath, change.ChangeType);
            }
            catch (Exception e) when (!(e is OperationCanceledException && cancellationToken.IsCancellationRequested))
            {
                logger.LogError(
                    e,
                    "Failed to update destination folder; Path: {FullPath} ChangeType: {ChangeType}",
                    change.Path.FullPath, change.ChangeType);
                // Only two SMB statuses get a specific code: logon failure maps to AccessDenied
                // and cannot-delete maps to StatusSharingViolation. Every other status, and any
                // exception that is not a Samba2Exception, is reported as UnknownError.
                var error = e is Samba2Exception samba2Exception
                    ? samba2Exception.Status switch
                    {
                        NTStatus.STATUS_LOGON_FAILURE => FileErrorCode.AccessDenied,
                        NTStatus.STATUS_CANNOT_DELETE => FileErrorCode.StatusSharingViolation,
                        _ => FileErrorCode.UnknownError
                    }
                    : FileErrorCode.UnknownError;
                result.Error(e.Message, error);
            }

            // Each change adds exactly one result, in the order the diff produced them, whether it
            // succeeded or failed.
            output.Add(result);
        }

        return output;
    }

    /// <summary>
    /// Builds the destination's state by populating a FileSystemDirectoryState from the folder root
    /// through the same helper used for writing.
    /// </summary>
    protected static async Task<IDirectoryState> GetCurrentState(string fullPath, IFileSystemHelper fileSystemHelper, CancellationToken cancellationToken)
    {
        var directoryState = new FileSystemDirectoryState(null);
        await directoryState.Populate(
            fullPath, // Store root path as the base path for folderstructure
            fileSystemHelper,
            true,
            cancellationToken);
        return directoryState;
    }

    /// <summary>
    /// Turns one diff entry into file-system and blob-store calls, rooted at the destination folder
    /// path.
    /// </summary>
    public class FileSystemWorker
    {
        private readonly string _fullPath;

        private readonly IFileSystemHelper _fileSystemHelper;
        private readonly SyncContext _syncContext;
        private readonly IStoreService _storeService;

        public FileSystemWorker(string fullPath, IFileSystemHelper fileSystemHelper, IStoreService storeService, SyncContext syncContext)
        {
            _fileSystemHelper = fileSystemHelper;
            _storeService = storeService;
            _syncContext = syncContext;
            _fullPath = fullPath;
        }

        public Task HandleChange(IStateDiff change,
            Dictionary<string, Guid> folderStructureItems,
            IRetrieveService retrieveService,
            ILogger logger,
            CancellationToken cancellationToken)
        {
            // Folder entries and file entries are dispatched separately because they allow
            // different change types.
            return change.Path.IsFolder
                ? HandleFolderChange(change, cancellationToken)
                : HandleFileChange(change, folderStructureItems, retrieveService, logger, cancellationToken);
        }

        private Task HandleFolderChange(IStateDiff change, CancellationToken cancellationToken)
        {
            var folder = change.Path;
            // Folders support only Created and Deleted. Any other change type throws a
            // SystemException, which ApplyState records as UnknownError.
            return change.ChangeType switch
            {
                StateChange.Created => AddFolder(folder, cancellationToken),
                StateChange.Deleted => DeleteFolder(folder, cancellationToken),
                _ => throw new SystemException("Invalid change type " + change.ChangeType +
                                               " for folder " + folder.FullPath)
            };
        }

        private Task AddFolder(IPath folder, CancellationToken cancellationToken)
        {
            var path = Path.Combine(_fullPath, folder.FullPath);

            return _fileSystemHelper.CreateFolder(path, cancellationToken);
        }

        private Task DeleteFolder(IPath folder, CancellationToken cancellationToken)
        {
            var path = Path.Combine(_fullPath, folder.FullPath);

            return _fileSystemHelper.DeleteFolder(path, false, cancellationToken);
        }

        private Task HandleFileChange(IStateDiff change,
            Dictionary<string, Guid> folderStructureItems, IRetrieveService retrieveService,
            ILogger logger,
            CancellationToken cancellationToken)
        {
            // Created and Changed both rewrite the file from the blob store. The only difference
            // is that Changed then deletes the previous blob.
            return change.ChangeType switch
            {
                StateChange.Created => UpdateFile(change.FileInfo, change.ChangeType, folderStructureItems, retrieveService, logger, cancellationToken),
                StateChange.Changed => UpdateFile(change.FileInfo, change.ChangeType, folderStructureItems, retrieveService, logger, cancellationToken),
                StateChange.Deleted => DeleteFile(change.Path, folderStructureItems, logger, cancellationToken),
                _ => throw new SystemException("Invalid change type " + change.ChangeType + " for file " +
                                               change.Path.FullPath)
            };
        }

        private async Task UpdateFile(IExistingFileState fileInfo, StateChange stateChange, Dictionary<string, Guid> folderStructureItems, IRetrieveService retrieveService, ILogger logger, CancellationToken cancellationToken)
        {
            if (fileInfo == null)
                throw new ArgumentNullException(nameof(fileInfo));

            // The new content is fetched by this id, so an entry without one cannot be written and
            // fails that change.
            if (!fileInfo.BlobStoreFileId.HasValue)
                throw new ArgumentNullException(nameof(fileInfo.BlobStoreFileId));

            var fsPath = Path.Combine(_fullPath, fileInfo.FullPath);
            // The stream is closed before the timestamp is set, so the write has finished before
            // the modification time is applied.
            await using (var destinationStream = await _fileSystemHelper.WriteToFile(fsPath, cancellationToken))
            {
                await retrieveService.RetrieveAsync(fileInfo.BlobStoreFileId.Value, destinationStream, cancellationToken);
            }
            await _fileSystemHelper.SetLastWriteTimeUtc(fsPath, fileInfo.LastModificationTimeUtc, cancellationToken);

            // The old blob is deleted only after the new content was written and timestamped. If
            // retrieval fails, the exception comes first and the old blob stays. The lookup key
            // uses forward slashes with a leading slash, e.g. "docs\\a.txt" becomes "/docs/a.txt".
            if (stateChange == StateChange.Changed)
            {
                var path = "/" + fileInfo.FullPath.Replace('\\', '/');
                if (folderStructureItems.TryGetValue(path, out var blobStoreId))
                {
                    logger.LogDebug("Deleting old file from blob store with blobstore-id {BlobStoreId} after file change",
                        blobStoreId);
                    await _storeService.DeleteAsync(blobStoreId, cancellationToken);
                }
            }
        }

        private async Task DeleteFile(IPath fileInfo, Dictionary<string, Guid> folderStructureItems, ILogger logger, CancellationToken cancellationToken)
        {
            if (fileInfo == null)
                throw new ArgumentNullException(nameof(fileInfo));

            var fsPath = Path.Combine(_fullPath, fileInfo.FullPath);

            // The local file is deleted first. If that throws, the blob-store deletion below is
            // skipped.
            await _fileSystemHelper.DeleteFile(fsPath, cancellationToken);

            //The folderstructure path requires forward slashes
            var path = "/" + fileInfo.FullPath.Replace('\\', '/');
            if (folderStructureItems.TryGetValue(path, out var blobStoreId))
            {
                logger.LogDebug("Deleting file {Path} from blob store with blobstore-id {BlobStoreId}",
                    fileInfo.FullPath, blobStoreId);
                await _storeService.DeleteAsync(blobStoreId, cancellationToken);
            }
        }
    }
}
