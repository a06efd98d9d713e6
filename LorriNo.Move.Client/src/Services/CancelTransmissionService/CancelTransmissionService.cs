/*
 * Tracks which packages are flagged for cancellation, per move config and under one lock, and
 * carries out the cleanup once a cancellation is handled. SetPackageCancelling records the flag
 * and raises the upload or download event. Workers then poll CheckIfPackageCancelling and clear
 * the flag with MarkPackageCancelled. Cancelling an upload moves each staged file into a
 * per-config cancelled folder, deletes the temp folder and the move task, and acknowledges the
 * cancellation to the server. Cancelling a download removes the unfinished package from the
 * database; the finished-download variant first reports its error files resolved and deletes the
 * temp file.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.IO.FileSystem.Local;
using LorriNo.Move.Client.Extensions;
using LorriNo.Move.Client.Helpers;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Infrastructure.Utils;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Models.Enums;
using LorriNo.Move.Client.Repositories;
using LorriNo.Move.Client.Services.ErrorService;
using LorriNo.Move.Client.Services.MoveServer;
using LorriNo.Move.Client.Services.MoveServer.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LorriNo.Move.Client.Services.CancelTransmissionService;


public class CancelTransmissionService : ICancelTransmissionService
{
    private readonly PathService _pathService;
    /// <summary>
    /// Used to open a fresh async scope per cancellation, so scoped repository and server services
    /// are disposed when that call ends.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Every database read and cleanup in this class runs through ExecuteAsync on this proxy rather
    /// than on a context held by the class.
    /// </summary>
    private readonly DbContextProxy<FileTransferContext> _contextProxy;
    private readonly ILogger<CancelTransmissionService> _logger;

    /// <summary>
    /// Both events carry EventArgs.Empty, so subscribers learn only that some upload or download
    /// was flagged, not which package.
    /// </summary>
    public event EventHandler UploadPackageCancelled;
    public event EventHandler DownloadPackageCancelled;

    /// <summary>
    /// Maps a move config id to the package ids flagged for cancellation; a config's entry is
    /// dropped once its set empties, and every access takes _cancellingLock.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<Guid>> _cancellingConfigPackages = new();
    private readonly object _cancellingLock = new();

    public CancelTransmissionService(PathService pathService,
        IServiceProvider serviceProvider,
        DbContextProxy<FileTransferContext> contextProxy,
        ILogger<CancelTransmissionService> logger)
    {
        _pathService = pathService;
        _serviceProvider = serviceProvider;
        _contextProxy = contextProxy;
        _logger = logger;
    }

    /// <summary>
    /// Flagging the same package twice is harmless because the set ignores duplicates; the event is
    /// raised after the lock is released, so handlers run without holding it.
    /// </summary>
    public void SetPackageCancelling(Guid moveConfigId, Guid packageGuidId, CancelPackageType cancelPackageType)
    {
        lock (_cancellingLock)
        {
            if (_cancellingConfigPackages.TryGetValue(moveConfigId, out var packages))
                packages.Add(packageGuidId);
            else
                _cancellingConfigPackages.Add(moveConfigId, [packageGuidId]);
        }

        // Any type other than Upload selects the download event.
        var cancelEventHandler = cancelPackageType == CancelPackageType.Upload 
            ? UploadPackageCancelled 
            : DownloadPackageCancelled;
        // With no subscribers nothing is raised, but the flag stays recorded for polling.
        cancelEventHandler?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns false for an unknown config id as well as for an unflagged package in a known
    /// config.
    /// </summary>
    public bool CheckIfPackageCancelling(Guid moveConfigId, Guid packageGuidId)
    {
        lock (_cancellingLock)
        {
            return _cancellingConfigPackages.TryGetValue(moveConfigId, out var packages) 
                   && packages.Contains(packageGuidId);
        }
    }

    /// <summary>
    /// Clearing an unknown config or package is a no-op; removing the empty set keeps the map from
    /// collecting dead config entries, and a later flag recreates it.
    /// </summary>
    public void MarkPackageCancelled(Guid moveConfigId, Guid packageGuidId)
    {
        lock (_cancellingLock)
        {
            if (!_cancellingConfigPackages.TryGetValue(moveConfigId, out var packages))
                return;

            packages.Remove(packageGuidId);
            if (packages.Count == 0)
                _cancellingConfigPackages.Remove(moveConfigId);
        }
    }

    public async Task CancelUploadPackage(
        Guid moveConfigId,
        Guid packageGuidId,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Started cancelling upload package {PackageId} for {ConfigId}", packageGuidId, moveConfigId);

        // Get path to cancelled folder
        var cancelledFolderPath = EnsureCancelledPathExists();

        // Create new file-system instance for each run
        await using var localFileHelper = new FileSystemHelper();

        // The scope and the server service resolved from it live until the method returns,
        // including the final acknowledgement.
        await using var scope = _serviceProvider.CreateAsyncScope();
        var moveServerService = scope.ServiceProvider.GetRequiredService<IMoveServerService>();

        // Get cancelled package and file-transfer context
        var moveTask = await _contextProxy.ExecuteAsync(context => GetMoveTask(context, packageGuidId));
        if (moveTask == null)
            return;

        // Move transmitted files to the cancelled folder
        var filesMoved = 0;

        // Each file is handled in its own try, so a failed move is logged and the remaining files
        // are still attempted.
        foreach (var file in moveTask.Package.Files)
        {
            try
            {
                // Get paths
                var filePath = _pathService.ComposePath(file.Path, file.Filename);
                var packageFilePath = _pathService.ComposePath(moveTask.FolderPath, filePath);
                var configName = _pathService.SanitizeConfigName(moveTask.MoveConfig.Name);
                // The destination is composed from the cancelled root, the sanitized config name,
                // the package guid and the file's relative path, keeping packages and configs
                // apart.
                var destinationPath = _pathService.ComposePath(cancelledFolderPath, configName, packageGuidId.ToString(), file.Path);

                // Make sure path exists
                EnsurePathExists(destinationPath);

                // Move file to cancelled path
                var destinationFilePath = await FileUtils.AddDateTimeToNameIfExists(
                    localFileHelper,
                    _pathService.ComposePath(destinationPath, file.Filename),
                    cancellationToken);

                await FileUtils.MoveFile(packageFilePath, destinationFilePath, localFileHelper, cancellationToken);
                // Counted only after the move returns without throwing, so the summary log reports
                // real successes.
                filesMoved++;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to move file {FileName} to cancelled folder for package {PackageId}", 
                    file.Filename, packageGuidId);
            }
        }

        _logger.LogInformation("Successfully moved {filesMoved} of {numberOfFiles} files to {path}", filesMoved, moveTask.Package.Files.Count(), cancelledFolderPath);

        // Delete cancelled package folder
        var tmpFolderPath = new DirectoryInfo(moveTask.FolderPath);

        // Cleanup runs however many files were moved, so files that failed to move are left to
        // CleanupTask.
        await _contextProxy.ExecuteAsync(context => CleanupTask(context, moveTask, tmpFolderPath));

        // Acknowledge the cancellation to the server
        try
        {
            var cancelledPackageDto = new PackageCancelledDto
            {
                PackageId = packageGuidId,
                CancelType = CancelPackageType.Upload
            };
            // Sent only after the local cleanup; a failure here is logged and not rethrown, so the
            // caller never sees it.
            await moveServerService.AcknowledgePackageCancelled(cancelledPackageDto, cancellationToken);
            _logger.LogInformation("Successfully cancelled and acknowledged upload package {PackageId} for {ConfigId}", packageGuidId, moveConfigId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to acknowledge cancellation of upload package {PackageId} for {ConfigId}", packageGuidId, moveConfigId);
        }
    }

    public async Task CancelDownloadPackage(
        Guid moveConfigId,
        Guid packageGuidId,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Started cancelling download package {PackageId} for {ConfigId}", packageGuidId, moveConfigId);

        // Create scoped services
        await using var scope = _serviceProvider.CreateAsyncScope();
        // Resolved from the scope because the repository is a scoped service, unlike the context
        // proxy held by the class.
        var fileTransferRepository = scope.ServiceProvider.GetRequiredService<IFileTransferRepository>();
        var moveServerService = scope.ServiceProvider.GetRequiredService<IMoveServerService>();

        // Get cancelled package and file-transfer context
        var package = await _contextProxy.ExecuteAsync(context => GetDownloadPackage(context, packageGuidId));
        
        // Check if package exist in database
        if (package == null)
        {
            _logger.LogInformation("Download package {PackageId}, which is cancelled, was not found", packageGuidId);
            return;
        }

        // Check if package is finished downloading
        if (package.FinishedDownloading)
        {
            // A fully downloaded package is left in place and the server is not acknowledged on
            // this path.
            _logger.LogInformation("Download package {PackageId}, which is cancelled, was already downloaded", packageGuidId);
            return;
        }

        // Clean-up
        try
        {
            // If removal fails the error is only logged and the acknowledgement below is still
            // sent, unlike the finished-download variant, which stops.
            await fileTransferRepository.RemovePackages([package], _contextProxy);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove package {PackageId} from database", packageGuidId);
        }

        // Acknowledge the cancellation to the server
        try
        {
            var cancelledPackageDto = new PackageCancelledDto
            {
                PackageId = packageGuidId,
                CancelType = CancelPackageType.Download
            };
            await moveServerService.AcknowledgePackageCancelled(cancelledPackageDto, cancellationToken);
            _logger.LogInformation("Successfully cancelled and acknowledged download package {PackageId} for {ConfigId}", packageGuidId, moveConfigId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to acknowledge cancellation of download package {PackageId} for {ConfigId}", packageGuidId, moveConfigId);
        }
    }
    
    /// <summary>
    /// Cancels a package that was fully downloaded but failed to unpack. Its error files are
    /// reported as resolved, the package and temp file are removed, and the cancellation is
    /// acknowledged to the server.
    /// </summary>
    public async Task CancelFinishedDownloadPackage(
        Guid moveConfigId,
        Guid packageGuidId,
        string tempFilePath,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Cancelling finished-download package {PackageId} for {ConfigId} after failed unpack.",
            packageGuidId, moveConfigId);

        await using var scope = _serviceProvider.CreateAsyncScope();
        var fileTransferRepository = scope.ServiceProvider.GetRequiredService<IFileTransferRepository>();
        var moveServerService = scope.ServiceProvider.GetRequiredService<IMoveServerService>();
        var errorService = scope.ServiceProvider.GetRequiredService<IErrorService>();

        var package = await _contextProxy.ExecuteAsync(context => GetDownloadPackage(context, packageGuidId));

        // A missing package still goes on to temp file deletion and acknowledgement, so a repeated
        // call can finish the server side.
        if (package != null)
        {
            try
            {
                // Resolve the error-file logs before removing the package.
                await errorService.ReportDestinationErrorFilesResolved(moveConfigId, package.Files, cancellationToken);
                await fileTransferRepository.RemovePackages([package], _contextProxy);
            }
            catch (Exception ex)
            {
                // Keep the package in the database so the next unpack attempt retries the report and removal.
                _logger.LogError(ex, "Failed to resolve errors or remove package {PackageId} from database, will retry on next unpack attempt", packageGuidId);
                // Returning here also skips temp file deletion and acknowledgement, leaving the
                // whole cancellation for a later attempt.
                return;
            }
        }
        else
        {
            _logger.LogInformation("Finished-download package {PackageId} was not found in database, proceeding with cleanup", packageGuidId);
        }

        try
        {
            // File.Delete does not throw when the file itself is absent; any other failure is only
            // a warning and does not block the acknowledgement.
            File.Delete(tempFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete temp file for package {PackageId}", packageGuidId);
        }

        // Acknowledge the cancellation to the server
        try
        {
            var cancelledPackageDto = new PackageCancelledDto
            {
                PackageId = packageGuidId,
                CancelType = CancelPackageType.Download
            };
            await moveServerService.AcknowledgePackageCancelled(cancelledPackageDto, cancellationToken);
            _logger.LogInformation("Successfully cancelled and acknowledged finished-download package {PackageId}.", packageGuidId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to acknowledge cancellation of package {PackageId}", packageGuidId);
        }
    }

    /// <summary>
    /// Each of its two steps is caught separately, so a failed folder delete does not stop the move
    /// task from being removed.
    /// </summary>
    private async Task CleanupTask(
        FileTransferContext context, 
        MoveTask moveTask, 
        DirectoryInfo tmpFolderPath)
    {
        // A null MoveConfig yields a null guid, which selects the fallback of deleting the whole
        // folder tree.
        var moveTaskGuid = moveTask.MoveConfig?.Guid;

        // Delete the temp folder
        try
        {
            if (moveTaskGuid != null)
                MoveFolderHelper.DeleteTmpFolder((Guid)moveTaskGuid, tmpFolderPath);
            else
                tmpFolderPath.Delete(true); //Error scenario, fallback to just deleting the whole thing.
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Exception when cleaning package after cancellation with exception {exception}", e.Message);
        }

        // Warn when files are still staged in the temp folder
        if (moveTaskGuid != null && MoveFolderHelper.HasTmpFolderContent((Guid)moveTaskGuid, tmpFolderPath))
        {
            _logger.LogWarning(
                "Files of cancelled package {PackageId} are still staged in {Path}; recovery deletes them once the server confirms the cancellation.",
                moveTask.Package?.Guid,
                tmpFolderPath.FullName);
        }

        // Remove the move task
        try
        {
            // Attempted even if the folder cleanup failed; a failure is logged, not rethrown to
            // CancelUploadPackage.
            await context.RemoveMoveTask(moveTask);
        }
        catch (Exception e)
        {
            _logger.LogError(
                e,
                "Could not remove the cancelled move task for package {PackageId}: {Message}",
                moveTask.Package?.Guid,
                e.Message);
        }
    }

    /// <summary>
    /// Loads the move task with the package's files and error files plus the config's rules,
    /// providers and share credentials; the upload path reads the files, folder path and config
    /// name.
    /// </summary>
    private async Task<MoveTask?> GetMoveTask(FileTransferContext context, Guid packageId)
    {
        // AsSplitQuery issues separate queries for the collection includes instead of one joined
        // result; FirstOrDefaultAsync yields null when no task references the package guid.
        var moveTask = await context.MoveTasks
            .Include(x => x.Package)
            .ThenInclude(x => x.Files)
            .Include(x => x.Package)
            .ThenInclude(x => x.ErrorFiles)
            .Include(x => x.MoveConfig)
            .ThenInclude(x => x.TransferRules)
            .ThenInclude(x => x.Providers)
            .Include(x => x.MoveConfig)
            .ThenInclude(x => x.WindowsShareLocation)
            .Include(x => x.MoveConfig)
            .ThenInclude(x => x.WindowsShareLocation)
            .ThenInclude(x => x.Credentials)
            .AsSplitQuery()
            .Where(mt => mt.Package.Guid == packageId)
            .FirstOrDefaultAsync();
        return moveTask;
    }

    /// <summary>
    /// Loads files and error files with the package because the finished-download path reports
    /// those files resolved before removal.
    /// </summary>
    private async Task<Package?> GetDownloadPackage(FileTransferContext context, Guid packageId)
    {
        var package = await context.Packages
            .Include(x => x.Acknowledged)
            .Include(x => x.Files)
            .Include(x => x.ErrorFiles)
            .AsSplitQuery()
            .Where(x => x.Guid == packageId)
            .FirstOrDefaultAsync();
        return package;
    }

    private static string EnsureCancelledPathExists()
    {
        // The cancelled folder has a fixed name directly under the content root, shared by every
        // config and package.
        var cancelledFolderPath = Path.Combine(Program.GetContentRoot(), "LorriNo.Move.Cancelled");
        return EnsurePathExists(cancelledFolderPath);
    }

    /// <summary>
    /// Returns the same path it was given, so callers can create the folder and use the path in one
    /// expression.
    /// </summary>
    private static string EnsurePathExists(string path)
    {
        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

        return path;
    }
}
