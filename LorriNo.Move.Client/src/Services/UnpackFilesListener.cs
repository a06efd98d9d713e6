/*
 * Runs as a hosted background loop that unpacks downloaded packages into their destination configs
 * and records the outcome. At startup, and then about once an hour, it rescans the temp folder for
 * package files left from earlier failed attempts, retries them, and acknowledges packages to the
 * server. Between those checks it reads downloaded packages from the repository, unpacks each one
 * whose LorriNoId matches a non-source config, and waits one second before the next pass. Both
 * paths stream the package's temp file into UnpackagingHelper.UnpackPackage and handle the result
 * the same way. On success they acknowledge the package, remove it from the database, delete the
 * temp file, clear task errors and notify; on a wrong signature they reset the download; on other
 * failures they ask the server whether the package is being cancelled.
 */
using AutoMapper.Internal;
using LanvoTec.IO.FileSystem;
using LorriNo.Move.Client.FileSystem;
using LorriNo.Move.Client.Helpers;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Infrastructure.Policies;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Repositories;
using LorriNo.Move.Client.Services.AcknowledgingService;
using LorriNo.Move.Client.Services.BackgroundWorkerSynchronizationService;
using LorriNo.Move.Client.Services.CancelTransmissionService;
using LorriNo.Move.Client.Services.Config;
using LorriNo.Move.Client.Services.ErrorService;
using LorriNo.Move.Client.Services.MoveServer.Dto;
using LorriNo.Move.Client.Services.NotificationService;
using LorriNo.Move.Client.Services.Unpackaging;
using Microsoft.Extensions.Hosting;
using Polly;
using Serilog.Context;
using Task = System.Threading.Tasks.Task;

namespace LorriNo.Move.Client.Services;

/// <summary>
/// File transfer task. Unpack packages and distribute files.
/// </summary>
internal class UnpackFilesListener : BackgroundService
{
    private readonly ILogger<UnpackFilesListener> _logger;
    /// <summary>
    /// Name of the subfolder under the move folder that holds one temp file per package, named by
    /// the package Guid.
    /// </summary>
    private readonly string _tempDownloadDirName;
    protected readonly IAsyncPolicy _retryPolicy;
    private readonly FileSystemHelperFactory _fileSystemHelperFactory;

    /// <summary>
    /// Pause between passes of the main loop, so an empty repository is polled once a second.
    /// </summary>
    private TimeSpan _timeToUpdateConfig;

    private readonly IServiceProvider _services;
    private readonly IBackgroundWorkerSynchronizationService _backgroundWorkerSynchronizationService;
    private readonly IFileTransferRepository _fileTransferRepository;
    /// <summary>
    /// How long may pass before the main loop again retries leftover temp files and acknowledges
    /// server packages.
    /// </summary>
    private readonly TimeSpan _timeToCheckForUnpackedFailedPackages;
    private readonly INotificationService _notificationService;
    private readonly IMoveConfigsService _moveConfigsService;
    /// <summary>
    /// One context proxy shared by every repository and database call in this class, in both the
    /// main loop and the retry path.
    /// </summary>
    private readonly DbContextProxy<FileTransferContext> _contextProxy;
    private readonly ICancelTransmissionService _cancelTransmissionService;

    /// <summary>
    /// File transfer task. Unpack packages and distribute files.
    /// </summary>
    public UnpackFilesListener(FileSystemHelperFactory fileSystemHelperFactory, ILogger<UnpackFilesListener> logger,
        IServiceProvider services, IBackgroundWorkerSynchronizationService backgroundWorkerSynchronizationService,
        IFileTransferRepository fileTransferRepository,
        INotificationService notificationService, IMoveConfigsService moveConfigsService,
        DbContextProxy<FileTransferContext> contextProxy, ICancelTransmissionService cancelTransmissionService
    )
    {
        _retryPolicy = PolicyFactory.CreateRetryForeverRetryPolicy(logger);
        _logger = logger;
        _tempDownloadDirName = "tmp";
        _fileSystemHelperFactory = fileSystemHelperFactory;
        _timeToUpdateConfig = TimeSpan.FromSeconds(1);
        _services = services;
        _backgroundWorkerSynchronizationService = backgroundWorkerSynchronizationService;
        _fileTransferRepository = fileTransferRepository;
        _timeToCheckForUnpackedFailedPackages = TimeSpan.FromHours(1);
        _notificationService = notificationService;
        _moveConfigsService = moveConfigsService;
        _contextProxy = contextProxy;
        _cancelTransmissionService = cancelTransmissionService;
    }

    /// <summary>
    /// Execute background worker.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A scope used only for startup, so retrying leftover packages and the first
        // acknowledgement both finish before any polling begins.
        using (var startupScope = _services.CreateScope())
        {
            var acknowledgeService = startupScope.ServiceProvider.GetRequiredService<IAcknowledgingService>();
            var errorService = startupScope.ServiceProvider.GetRequiredService<IErrorService>();
            await TryUnpackingFailedPackages(stoppingToken, _contextProxy, acknowledgeService, errorService);
            await acknowledgeService.AcknowledgeMoveServerPackages(stoppingToken);
        }

        // Taken after the startup retry, so the next retry of leftover packages comes about one
        // hour after startup, not on the first pass.
        var lastCheck = DateTime.UtcNow;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope for each pass, so the scoped acknowledging and error services are
                // fresh for the pass and disposed when it ends.
                using (var scope = _services.CreateScope())
                {
                    var acknowledgeService = scope.ServiceProvider.GetRequiredService<IAcknowledgingService>();
                    var errorService = scope.ServiceProvider.GetRequiredService<IErrorService>();
                    var packages = await _fileTransferRepository.GetDownloadedPackages(_contextProxy);
                    // This continue jumps straight to the next while pass, skipping the hourly
                    // check and the one-second delay.
                    if (IsCanceled())
                        continue;

                    foreach (var package in packages)
                    {
                        // Runs once for each downloaded package. A package is unpacked only when a
                        // destination (non-source) config with the same LorriNoId exists;
                        // otherwise it is skipped and stays in the database for a later pass.
                        using (LogContext.PushProperty("PackageId", package.Guid.ToString()))
                        using (LogContext.PushProperty(
                                   "PackageFiles",
                                   string.Join(",", package.Files.Take(5).Select(x => x.Filename)) + ", ..."))
                        using (LogContext.PushProperty("FileCount", package.Files.Count()))
                        {
                            // The config map is shared with other workers and may have been filled
                            // by TryUnpackingFailedPackages; while it is null or empty, every
                            // package in this pass is skipped.
                            var moveConfigs = _backgroundWorkerSynchronizationService.MoveConfigs;
                            if (moveConfigs == null || moveConfigs?.Count == 0)
                            {
                                continue;
                            }

                            // Only destination configs are matched. If no key equals the package's
                            // LorriNoId, FirstOrDefault returns a default pair whose Value is
                            // null, which the next check catches.
                            var moveConfig = moveConfigs
                                .Where(x => !x.Value.IsSource)
                                .ToDictionary(kv => kv.Key, kv => kv.Value)
                                .FirstOrDefault(mC => mC.Key == package.LorriNoId);

                            if (moveConfig.Value == null)
                            {
                                continue;
                            }

                            // The helper is created per package from its config and is disposed
                            // asynchronously when the package's block ends.
                            await using var fileHelper = _fileSystemHelperFactory.CreateFileHelper(moveConfig.Value);

                            // The shared cancellation source is checked before and after
                            // unpacking. While it is not cancelled, the loop moves on to the next
                            // package; once it is, the break ends this pass's package loop, but
                            // the outer loop keeps running.
                            if (!IsCanceled())
                            {
                                await UnpackPackages(
                                    moveConfig.Value,
                                    fileHelper,
                                    package,
                                    _contextProxy,
                                    acknowledgeService,
                                    errorService,
                                    stoppingToken);

                                if (!IsCanceled())
                                {
                                    continue;
                                }
                            }
                            break;
                        }
                    }

                    // Example: with lastCheck at 10:00:00, the first pass after 11:00:00 runs the
                    // retry, and lastCheck becomes the time that retry finished.
                    if (lastCheck < DateTime.UtcNow - _timeToCheckForUnpackedFailedPackages)
                    {
                        _logger.LogInformation("Checking every task for available unpacked failed packages");

                        // Unpacking directories are cleared before the retry, so the retry does
                        // not start from leftovers of earlier attempts.
                        MoveFolderHelper.DeleteUnpackagingDirectories();
                        await TryUnpackingFailedPackages(stoppingToken, _contextProxy, acknowledgeService, errorService);

                        lastCheck = DateTime.UtcNow;
                        await acknowledgeService.AcknowledgeMoveServerPackages(stoppingToken);
                    }

                    // Cancelling stoppingToken throws TaskCanceledException here, which is caught
                    // below and ends the loop.
                    await Task.Delay(_timeToUpdateConfig, stoppingToken);
                }
            }
            catch (TaskCanceledException)
            {
                _logger.LogInformation("Unpacking files task was cancelled.");
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop goes on to the next pass, so one bad
                // pass does not stop the worker.
                _logger.LogError(ex, "Failed to unpack packages");
            }
        }
    }

    /// <summary>
    /// Unpacks one package from its temp file for the main loop and turns the outcome into
    /// database, error and notification updates.
    /// </summary>
    private async Task UnpackPackages(
        MoveConfig moveConfig,
        IFileSystemHelper fileHelper,
        Package package,
        DbContextProxy<FileTransferContext> contextProxy,
        IAcknowledgingService acknowledgingService,
        IErrorService errorService,
        CancellationToken stoppingToken)
    {
        try
        {
            // A missing temp file means the package data is gone, so the database row is removed
            // instead of attempting to unpack.
            if (!File.Exists(GetTempFilePath(package.Guid)))
            {
                await CleanUpAfterRemovedPackage(package, moveConfig.Guid, contextProxy, errorService, stoppingToken);
                return;
            }

            UnpackResult? result;
            // The stream stays open only while unpacking and while destination error files are
            // saved, and it is closed before the temp file is deleted below.
            using (var stream = GetTempFileStream(package.Guid))
            {
                result = await UnpackagingHelper.UnpackPackage(package, moveConfig, stream, fileHelper,
                    _fileTransferRepository, contextProxy, _services, stoppingToken);

                await errorService.SaveDestinationErrorFiles(moveConfig.Guid, result.ErrorFile,
                    result.UnpackagedFiles, stoppingToken);
            }

            if (result != null)
            {
                if (!result.HasError)
                {
                    _logger.LogInformation("All files successfully moved (from UnpackFilesListner).");

                    // Order matters: acknowledge first, then remove finished packages from the
                    // database, then delete the file. Called without a filter, the removal drops
                    // every successful or failed package the repository returns, not only this
                    // one.
                    await acknowledgingService.AcknowledgePackage(package, contextProxy, stoppingToken);
                    await RemoveProccedPackages(contextProxy);
                    DeleteTempFile(package.Guid);

                    // Clears this config's task error state after a clean unpack; the notification
                    // then reports the package's file count.
                    await errorService.ReportTaskErrorResolved(moveConfig.Guid, false, stoppingToken);

                    await _notificationService.NotifyChangesToTask(package.Files.Count(), moveConfig, stoppingToken);
                }
                else
                {
                    // if the signature is wrong, delete the temp file and mark the package as unfinished,
                    // so that new downloads are tried.
                    if (result.ErrorFile.ErrorCode == FileErrorCode.WrongSignature)
                    {
                        DeleteTempFile(package.Guid);

                        // Update is called before the flag changes, but the entity is then tracked
                        // as Modified, so SaveChanges still writes FinishedDownloading = false.
                        await contextProxy.ExecuteAsync(context =>
                        {
                            context.Packages.Update(package);
                            package.FinishedDownloading = false;
                            return context.SaveChangesAsync();
                        });

                        return;
                    }

                    // For any other unpack error, this branch records nothing more than the
                    // destination error files saved above. Only a server-side cancellation leads
                    // to cleanup.
                    if (await HandleServerCancellationAsync(moveConfig.Guid, package.Guid, stoppingToken))
                    {
                        return;
                    }
                }
            }
        }
        catch (FileNotFoundException)
        {
            // Covers a temp file that disappears between the existence check and opening the
            // stream; it is handled like a missing file.
            await CleanUpAfterRemovedPackage(package, moveConfig.Guid, contextProxy, errorService, stoppingToken);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Got exception: {e.Message} when trying to unpack package with id: {package.Guid}");
            // A package the server is cancelling is cleaned up and gets no task error; otherwise
            // the exception message is stored as an Unknown task error.
            if (await HandleServerCancellationAsync(moveConfig.Guid, package.Guid, stoppingToken))
            {
                return;
            }

            await errorService.SaveTaskError(moveConfig.Guid, TaskErrorCode.Unknown, e.Message, false, stoppingToken);
        }
    }

    /// <summary>
    /// Handles a package whose temp file no longer exists by deleting the package row. It resolves
    /// only Unknown task errors for the config, the code saved when unpacking throws.
    /// </summary>
    private async Task CleanUpAfterRemovedPackage(
        Package package,
        Guid moveConfigGuid,
        DbContextProxy<FileTransferContext> contextProxy,
        IErrorService errorService,
        CancellationToken stoppingToken)
    {
        _logger.LogWarning("Temp file for package {PackageGuid} not found, ignoring.", package.Guid);
        // it is possible that the package is removed before the files are moved, then remove the package from db
        await _fileTransferRepository.RemovePackages(new[] { package }, contextProxy);
        await errorService.ReportTaskErrorResolved(moveConfigGuid, false, stoppingToken,
            [TaskErrorCode.Unknown]);
    }

    /// <summary>
    /// Builds &lt;move folder&gt;/tmp/&lt;package Guid&gt;, the same layout that
    /// TryUnpackingFailedPackages scans.
    /// </summary>
    private string GetTempFilePath(Guid packageGuid) =>
        Path.Combine(MoveFolderHelper.GetMoveFolderDirectory().ToString(), _tempDownloadDirName, packageGuid.ToString());

    /// <summary>
    /// Opens the temp file read-only; a missing file throws FileNotFoundException, which the unpack
    /// paths catch.
    /// </summary>
    protected FileStream GetTempFileStream(Guid packageGuid) =>
        new(GetTempFilePath(packageGuid), FileMode.Open, FileAccess.Read);

    protected void DeleteTempFile(Guid packageGuid)
    {
        _logger.LogDebug($"Deleting temp file for package {packageGuid}.");
        File.Delete(GetTempFilePath(packageGuid));
    }

    /// <summary>
    /// A null shared cancellation source counts as not cancelled.
    /// </summary>
    private bool IsCanceled()
    {
        return _backgroundWorkerSynchronizationService.CancellationTokenSource != null &&
               _backgroundWorkerSynchronizationService.CancellationTokenSource.IsCancellationRequested;
    }

    /// <summary>
    /// With a filter, only the matching package is removed. For example, if the repository returns
    /// packages A and X and the filter is X, only X is deleted; with no filter, both are deleted.
    /// </summary>
    private async Task RemoveProccedPackages(DbContextProxy<FileTransferContext> contextProxy, Guid? packageGuidFilter = null)
    {
        var finishedPackages = await _fileTransferRepository.GetSucesfullAndFaildPackages(contextProxy);

        if (packageGuidFilter != null)
        {
            finishedPackages = finishedPackages.Where(p => p.Guid == packageGuidFilter).ToArray();
        }

        // No removal call is made when nothing matches.
        if (finishedPackages != null && finishedPackages.Any())
        {
            await _fileTransferRepository.RemovePackages(
                    finishedPackages, contextProxy);
        }
    }

    /// <summary>
    /// Try unpacking of packages that failed unpacking previously.
    /// </summary>
    public async Task TryUnpackingFailedPackages(CancellationToken stoppingToken, DbContextProxy<FileTransferContext> contextProxy, IAcknowledgingService acknowledgingService, IErrorService errorService)
    {
        try
        {
            // The temp folder path is built the same way as in GetTempFilePath, so file names here
            // are package Guids.
            var tempFolder = Path.Combine(MoveFolderHelper.GetMoveFolderDirectory().ToString(), _tempDownloadDirName);

            // If the folder is missing, it is created and the method returns, since there can be
            // no leftover files yet.
            if (!CheckIfTempFolderExists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
                return;
            }

            // Loads configs into the shared synchronization service when no other worker has done
            // so yet, which also lets the main loop use them.
            if (_backgroundWorkerSynchronizationService.MoveConfigs == null)
            {
                _backgroundWorkerSynchronizationService.MoveConfigs = await _moveConfigsService.GetMoveConfigs();
            }

            if (_backgroundWorkerSynchronizationService.MoveConfigs == null)
            {
                _logger.LogInformation("No move configurations at all");
                return;
            }

            // Each file in the temp folder is a candidate; only those whose package has finished
            // downloading are retried.
            var packageFiles = Directory.GetFiles(tempFolder);

            foreach (var packageFile in packageFiles)
            {
                if (stoppingToken.IsCancellationRequested)
                {
                    break;
                }

                // A file name that is not a Guid throws here, and the outer catch then logs it and
                // stops the rest of the scan.
                var packageGuid = Guid.Parse(Path.GetFileName(packageFile));

                var package = await _fileTransferRepository.GetFinishedDownloadingPackage(packageGuid, contextProxy);
                if (package != null)
                {
                    _logger.LogInformation($"Trying to unpack package with id {packageGuid} that previously failed.");
                    try
                    {
                        // The lookup uses every config, including source ones, whereas the main
                        // loop considers only non-source configs.
                        if (_backgroundWorkerSynchronizationService.MoveConfigs.TryGetValue(package.LorriNoId,
                                out var moveConfig))
                        {
                            await TryUnpackingFailedPackage(packageGuid, packageFile, moveConfig, contextProxy, acknowledgingService, errorService, stoppingToken);
                        }
                        else
                        {
                            _logger.LogError(
                                $"Could not find the config with id: {package.LorriNoId} for the package with id {packageGuid}");
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure for one package is logged and the scan goes on to the next
                        // file.
                        _logger.LogError(e,
                            $"Got exception: {e.Message} when trying to unpack package with id: {packageGuid}");
                    }
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Got exception " + e.Message + " when trying to unpack packages that previously failed to unpack.");
        }
    }

    /// <summary>
    /// Retries one leftover package file. It follows the same success, wrong-signature and
    /// cancellation handling as UnpackPackages, but it also tags log entries with the config and
    /// removes only this package from the database.
    /// </summary>
    public async Task TryUnpackingFailedPackage(
        Guid packageGuid,
        string packageFile,
        MoveConfig moveConfig,
        DbContextProxy<FileTransferContext> contextProxy,
        IAcknowledgingService acknowledgingService,
        IErrorService errorService,
        CancellationToken stoppingToken)
    {
        // The package is reloaded with its related data; if it is not found as finished
        // downloading, the method does nothing.
        var package = await _fileTransferRepository
            .GetFinishedDownloadingPackageWithIncludes(packageGuid, contextProxy);

        if (package != null)
        {
            using (LogContext.PushProperty("ConfigId", moveConfig.Guid.ToString()))
            using (LogContext.PushProperty("ConfigName", moveConfig.Name))
            using (LogContext.PushProperty("PackageId", package.Guid.ToString()))
            using (LogContext.PushProperty("PackageFiles",
                       string.Join(",", package.Files.Take(5).Select(x => x.Filename)) + ", ..."))
            using (LogContext.PushProperty("FileCount", package.Files.Count()))
            {
                try
                {
                    await using var fileHelper = _fileSystemHelperFactory.CreateFileHelper(moveConfig);
                    // The file may have been deleted since the directory listing, for example by a
                    // cancellation, so it is checked again before opening.
                    if (!File.Exists(packageFile))
                    {
                        await CleanUpAfterRemovedPackage(package, moveConfig.Guid, contextProxy, errorService, stoppingToken);
                        return;
                    }
                    using (var stream = new FileStream(packageFile, FileMode.Open, FileAccess.Read))
                    {
                        var result = await UnpackagingHelper.UnpackPackage(package, moveConfig, stream, fileHelper,
                            _fileTransferRepository, contextProxy, _services, stoppingToken);

                        await errorService.SaveDestinationErrorFiles(moveConfig.Guid, result.ErrorFile,
                            result.UnpackagedFiles, stoppingToken);

                        if (result != null)
                        {
                            if (!result.HasError)
                            {
                                _logger.LogInformation($"Unpacked package with id: {package.Guid}");
                                await acknowledgingService.AcknowledgePackage(package, contextProxy, stoppingToken);
                                // The Guid filter limits removal to this package, so a retry never
                                // deletes other finished rows.
                                await RemoveProccedPackages(contextProxy, packageGuid);
                                DeleteTempFile(package.Guid);

                                await errorService.ReportTaskErrorResolved(
                                    moveConfig.Guid, false, stoppingToken);

                                await _notificationService.NotifyChangesToTask(
                                    package.Files.Count(), moveConfig, stoppingToken);

                            }
                            else
                            {
                                // if the signature is wrong, delete the temp file and mark the package as unfinished,
                                // so that new downloads are tried.
                                if (result.ErrorFile.ErrorCode == FileErrorCode.WrongSignature)
                                {
                                    DeleteTempFile(package.Guid);

                                    // As in UnpackPackages, the flag is changed after Update and
                                    // is still saved, because the tracked entity is in the
                                    // Modified state.
                                    await contextProxy.ExecuteAsync(context =>
                                    {
                                        context.Packages.Update(package);
                                        package.FinishedDownloading = false;
                                        return context.SaveChangesAsync();
                                    });

                                    return;
                                }

                                if (await HandleServerCancellationAsync(moveConfig.Guid, package.Guid, stoppingToken))
                                {
                                    return;
                                }
                            }
                        }
                    }

                }
                catch (FileNotFoundException)
                {
                    await CleanUpAfterRemovedPackage(package, moveConfig.Guid, contextProxy, errorService, stoppingToken);
                    return;
                }
                catch (Exception e)
                {
                    _logger.LogError(e, $"Failed to unpack package with id {package.Guid}.");
                    if (await HandleServerCancellationAsync(moveConfig.Guid, package.Guid, stoppingToken))
                    {
                        return;
                    }

                    // Reached only when the server is not cancelling the package; the exception
                    // message is stored as an Unknown task error for the config.
                    await errorService.SaveTaskError(moveConfig.Guid, TaskErrorCode.Unknown, e.Message, false, stoppingToken);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Asks the server for the package state and returns true only when the state is Cancelling. In
    /// that case it cancels the finished download, passing the package's temp file path, so callers
    /// return without recording an error.
    /// </summary>
    private async Task<bool> HandleServerCancellationAsync(Guid moveConfigGuid, Guid packageGuid,
        CancellationToken stoppingToken)
    {
        using var scope = _services.CreateScope();
        var moveServerService = scope.ServiceProvider.GetRequiredService<IMoveServerService>();
        PackageStateDto? packageState = null;
        try
        {
            // If the server call fails, the state stays null, the check below treats that as not
            // cancelling, and the caller goes on with its normal error handling.
            packageState = await moveServerService.GetPackageState(packageGuid, stoppingToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "Failed to get package state for {PackageId}: {Error}",
                packageGuid,
                ex.Message);
        }

        if (packageState?.InstallationStatus != PackageTransmissionStatus.Cancelling)
        {
            return false;
        }

        _logger.LogInformation(
            "Package {PackageGuid} failed to unpack and is cancelling on server, cleaning up.",
            packageGuid);

        await _cancelTransmissionService.CancelFinishedDownloadPackage(
            moveConfigGuid, packageGuid, GetTempFilePath(packageGuid), stoppingToken);

        return true;
    }

    /// <summary>
    /// Thin wrapper over Directory.Exists, used only by the leftover-package scan.
    /// </summary>
    private bool CheckIfTempFolderExists(string tempFolder)
    {
        return Directory.Exists(tempFolder);
    }
}
