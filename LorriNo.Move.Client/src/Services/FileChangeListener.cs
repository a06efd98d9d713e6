/*
 * Polls one move configuration's source folder and picks the files that pass the include and
 * exclude globs and the age and size limits. It moves a batch of them into a per-package tmp
 * folder, stores that batch as a move task in the database, and hands it to a delivery handler.
 * StartPollingAsync drives everything: at start-up it cleans shared output, sweeps orphaned
 * staging, resends stored packages and creates the base path, then repeats filter, report, stage,
 * send and delay until the stopping token fires. State that lasts across rounds lives in fields:
 * _files is the batch being built, _allFiles holds the names seen this round, _errorFiles holds
 * per-file errors for the error service, and the _forbidden, _canUpload and _enoughAvailableSpace
 * flags gate uploads. Stored move tasks are the record of a package in flight; the orphan sweep
 * rebuilds missing ones from staged folders after asking the move server about each package, and
 * malware pauses are read from their Paused flag.
 */
using System.Text.Json;
using LanvoTec.IO.FileSystem;
using LanvoTec.IO.FileSystem.Local;
using LanvoTec.IO.FileSystem.Samba;
using LorriNo.Move.Client.FileSystem;
using LorriNo.Move.Client.Helpers;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Infrastructure.Utils;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Models.Enums;
using LorriNo.Move.Client.Services.ErrorService;
using LorriNo.Move.Client.Services.Filter;
using LorriNo.Move.Client.Services.Malware;
using LorriNo.Move.Client.Services.MoveServer;
using LorriNo.Move.Client.Services.MoveServer.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileSystemGlobbing;
using SMBLibrary;

namespace LorriNo.Move.Client.Services;

/// <summary>
/// Instance state is changed without locks; in this class it is read and written by the polling
/// loop, the methods it calls, and the ParametersChanged handler attached while polling runs.
/// </summary>
public class FileChangeListener
{
    private readonly IServiceProvider _services;
    private readonly ILogger<FileChangeListener> _logger;
    /// <summary>
    /// Per-file errors waiting to be saved through the error service, keyed by the file's relative
    /// name (FilterFiles uses the enumerated name, MoveFilesToTempFolder the combined Path and
    /// Filename); entries leave only when the error service returns them as resolved.
    /// </summary>
    internal Dictionary<string, ErrorFileDto> _errorFiles;
    /// <summary>
    /// Relative names of every file that passed the glob, backup and size checks in the current
    /// round; ResolveRemovedErrorFiles hands the set to the error service and then clears it, so it
    /// holds one round at a time.
    /// </summary>
    internal HashSet<string> _allFiles;
    /// <summary>
    /// Set only when a delivery comes back Forbidden and not reset anywhere in this class, so once
    /// true the loop stops staging and sending for the rest of this listener's life.
    /// </summary>
    private bool _forbidden;
    /// <summary>
    /// Lets a NotEnoughSpace refusal be reported as a task error once: it goes false on that report
    /// and back to true when CanStartUpload next succeeds.
    /// </summary>
    private bool _enoughAvailableSpace;
    /// <summary>
    /// Cleared when CanStartUpload refuses for any reason other than NotEnoughSpace and set again
    /// only by ParametersChanged, so such a refusal blocks uploads until the filter parameters
    /// change.
    /// </summary>
    private bool _canUpload;
    /// <summary>
    /// The batch being built for the next package, keyed by the relative name from enumeration;
    /// FilterFiles adds to it and it is cleared whenever the loop evaluates CanStartUpload,
    /// whatever the outcome.
    /// </summary>
    internal Dictionary<string, DuaFile> _files;
    private CancellationToken _stoppingToken;
    internal readonly string _basePath;
    /// <summary>
    /// Built once from the config's include and exclude globs and matched against each file's
    /// relative name; later changes to the config object's glob lists are not picked up.
    /// </summary>
    private Matcher _matcher;
    /// <summary>
    /// Pause between polling rounds, built from the constructor's fileScannerInterval in seconds;
    /// for example 30 gives a 30 second wait after each completed round.
    /// </summary>
    private TimeSpan _timeToFilterAndMove;

    private readonly LorriNo.Move.Client.Services.Malware.MalwareService _malwareService;
    private readonly LorriNo.Move.Client.Infrastructure.DbContextProxy<LorriNo.Move.Client.Infrastructure.FileTransferContext> _contextProxy;
    /// <summary>
    /// Set by any recovery step that fails during a sweep; SweepOrphanedPackagesAsync reads it to
    /// choose the short retry interval instead of the normal one.
    /// </summary>
    private bool _orphanSweepUnresolved;

    /// <summary>
    /// Completes once StartPollingAsync has exited by any path, because its outermost finally sets
    /// Finished; callers can await it to know polling has stopped.
    /// </summary>
    public Task WaitForValidState => Finished.Task;
    private TaskCompletionSource<bool> Finished { get; } = new TaskCompletionSource<bool>();

    /// <summary>
    /// How long WaitWhilePausedAsync blocks on the malware waiter before reading the Paused flag
    /// from the database again.
    /// </summary>
    internal TimeSpan MalwarePauseRecheckInterval { get; set; } = TimeSpan.FromMinutes(1);
    /// <summary>
    /// OrphanSweepInterval is the normal gap between sweeps; OrphanSweepRetryInterval replaces it
    /// when the last sweep set _orphanSweepUnresolved. Both are read at the end of each sweep.
    /// </summary>
    internal TimeSpan OrphanSweepInterval { get; set; } = TimeSpan.FromDays(1);
    internal TimeSpan OrphanSweepRetryInterval { get; set; } = TimeSpan.FromHours(1);
    /// <summary>
    /// Starts at DateTime.MinValue so the first SweepOrphanedPackagesAsync call, made before stored
    /// packages are sent, runs at once.
    /// </summary>
    private DateTime _nextOrphanSweepUtc = DateTime.MinValue;

    public FileChangeListener(
        IServiceProvider services,
        ILogger<FileChangeListener> logger,
        LorriNo.Move.Client.Models.MoveConfig config,
        int fileScannerInterval,
        MalwareService malwareService,
        DbContextProxy<FileTransferContext> contextProxy,
        CancellationToken stoppingToken)
    {
        _contextProxy = contextProxy;
        _malwareService = malwareService;
        _services = services;
        _logger = logger;
        _stoppingToken = stoppingToken;
        _files = new Dictionary<string, DuaFile>() { };
        _timeToFilterAndMove = TimeSpan.FromSeconds(fileScannerInterval);
        _errorFiles = new Dictionary<string, ErrorFileDto>();
        _allFiles = new HashSet<string>();
        _forbidden = false;
        _canUpload = true;
        _enoughAvailableSpace = true;
        _matcher = new Matcher();
        // Null glob lists become empty ones, so AddIncludePatterns and AddExcludePatterns never
        // receive null.
        _matcher.AddIncludePatterns(config.IncludeGlobs ?? Enumerable.Empty<string>());
        _matcher.AddExcludePatterns(config.ExcludeGlobs ?? Enumerable.Empty<string>());
        this.Config = config;
        // Resolved once here; every relative file name and DuaFile Path in this class is relative
        // to this base path.
        _basePath = FileUtils.GetBasePath(config);
    }

    public MoveConfig Config { get; }

    /// <summary>
    /// Copies a value by a System.Text.Json round trip; the type parameter named MoveConfig is
    /// generic, and callers pass both MoveConfig and TransferRules. Only what the serializer writes
    /// and reads survives, and a null input serializes to "null" and comes back as null despite the
    /// null-forgiving operator.
    /// </summary>
    internal static MoveConfig DeepClone<MoveConfig>(MoveConfig obj)
    {
        var inputJson = JsonSerializer.Serialize(obj);
        var outputConfig = JsonSerializer.Deserialize<MoveConfig>(inputJson)!;
        return outputConfig;
    }

    /// <summary>
    /// True when any move task stored for this config's Guid is paused, so one paused package holds
    /// back the whole task, not just itself.
    /// </summary>
    private async Task<bool> IsPaused(FileTransferContext context)
    {
        var isPaused = await context.MoveTasks.AnyAsync(x => x.MoveConfig.Guid == this.Config.Guid && x.Paused);
        return isPaused;
    }

    /// <summary>
    /// Returns true once the task may continue and false only when the stopping token cancels the
    /// wait. Each wait on this config's malware waiter lasts at most MalwarePauseRecheckInterval;
    /// on TimeoutException the Paused flag is read again, so a flag cleared in the database also
    /// ends the wait.
    /// </summary>
    internal async Task<bool> WaitWhilePausedAsync()
    {
        while (true)
        {
            try
            {
                await _malwareService.GetWaiter(this.Config.Guid).WaitAsync(MalwarePauseRecheckInterval, _stoppingToken);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Stopping the service.
                return false;
            }
            catch (TimeoutException)
            {
                var isPaused = await _contextProxy.ExecuteAsync(IsPaused);
                if (!isPaused)
                {
                    return true;
                }

                _logger.LogDebug("Task {Task} is still being scanned for malware in the Garrato Cloud, continuing to wait.", this.Config.Name);
            }
        }
    }

    public async Task StartPollingAsync()
    {
        try
        {
            _logger.LogInformation($"Started listening for file changes in folder {_basePath}.");
            // The outer scope lives for the whole polling run, so the filter service whose event
            // is subscribed below and the helper factory stay the same instances across rounds.
            using var outerScope = _services.CreateScope();
            var filterService = outerScope.ServiceProvider.GetRequiredService<IFilterService>();
            var fileSystemHelperFactory = outerScope.ServiceProvider.GetRequiredService<FileSystemHelperFactory>();

            try
            {
                // Subscribed before any work, so parameter changes during start-up already
                // re-enable uploading; the inner finally unsubscribes however polling ends.
                filterService.ParametersChanged += ParametersChanged;

                // Packages moved by a v14 build could be stuck in a shared folder on disk, before the tmp
                // folders became per-package. From v15, packages are moved to their own tmp folders, so
                // these folders will no longer be applicable (orphaned mover tmp folder).
                MoveFolderHelper.DeleteLegacyPackagedOutput(this.Config.Guid);

                // Start-up order: the orphan sweep runs first so any package it rebuilds in the
                // database is sent by ProcessStoredPackagesAsync right after, and both happen
                // before the base path is created or any new file is taken.
                _logger.LogInformation($"Checking if task has any packages that previously were not sent.");
                await SweepOrphanedPackagesAsync();
                await ProcessStoredPackagesAsync(_contextProxy);

                // Make sure to create DUA folders on FTP-root if client is starting up fresh.
                await CreateBasePath(fileSystemHelperFactory);
                // Reached only when CreateBasePath succeeded; on failure it reports the error and
                // rethrows, which ends polling through both finally blocks.
                await ReportTaskResolved();

                // Each round: maybe sweep, wait out malware pauses, filter, report state, stage
                // and send one package if allowed, save file errors, then sleep; every
                // cancellation path leaves the loop via break.
                while (!_stoppingToken.IsCancellationRequested)
                {
                    // Cheap when not due, since the sweep returns at once until
                    // _nextOrphanSweepUtc has passed.
                    await SweepOrphanedPackagesAsync();

                    // If the package is being scanned for malware, we wait.
                    if (await _contextProxy.ExecuteAsync(IsPaused))
                    {
                        _logger.LogInformation("Task {Task} is being scanned for malware in the Garrato Cloud, waiting untill done.", this.Config.Name);
                        // A false result means the stopping token fired during the wait.
                        var shouldWait = await WaitWhilePausedAsync();
                        if (!shouldWait)
                        {
                            break;
                        }
                    }

                    // A fresh helper for each round, disposed in the finally below, so nothing
                    // opened by one round carries into the next.
                    var fileHelper = fileSystemHelperFactory.CreateFileHelper(this.Config);
                    try
                    {
                        _logger.LogTrace("Filtering files in " + _basePath);
                        // When this returns false, TryFilteringFiles has already logged and
                        // reported the failure as a task error; the loop then waits one minute
                        // instead of the normal interval and skips uploads this round.
                        var result = await TryFilteringFiles(fileHelper);
                        if (!result)
                        {
                            _logger.LogInformation("Waiting 1 minute before trying to filter files again.");
                            try
                            {
                                // Task.Delay throws TaskCanceledException when the stopping token
                                // fires, which ends the loop; continue still runs the finally that
                                // disposes the helper.
                                await Task.Delay(TimeSpan.FromMinutes(1), _stoppingToken);
                                continue;
                            }
                            catch (TaskCanceledException)
                            {
                                break;
                            }
                        }

                        // A successful filter pass clears any task error, such as one left by a
                        // failed filter round or by CreateBasePath.
                        await ReportTaskResolved();
                        // Must run after FilterFiles has filled _allFiles for this round and
                        // before the next filter, since it clears the set.
                        await ResolveRemovedErrorFiles();

                        // Forbidden stops all sending for good and a refused upload stops it until
                        // ParametersChanged; in both cases filtering and error reporting still run
                        // each round.
                        if (!_forbidden && _canUpload)
                        {
                            // If there are stored packages, we wait sending a new one until they are completed.
                            await ProcessStoredPackagesAsync(_contextProxy);

                            if (_files.Any())
                            {
                                // Whatever the result, _files is cleared below, so refused files
                                // are picked up again by a later FilterFiles pass.
                                var canStartUploadResult = filterService.CanStartUpload(this.Config, _files, out var filterResult);

                                if (canStartUploadResult)
                                {
                                    using var scope = _services.CreateScope();
                                    // Reset so a later NotEnoughSpace refusal is reported again.
                                    _enoughAvailableSpace = true;

                                    await ReportTaskResolved();

                                    // MoveFilesToTempFolder clears _files itself and deletes the
                                    // tmp folder again when no file could be moved.
                                    var (package, tmpFolderPath) = await MoveFilesToTempFolder(fileHelper, fileSystemHelperFactory);

                                    // Empty when every batched file changed or failed to move
                                    // since filtering; then nothing is stored and nothing is sent.
                                    if (package.Files.Any())
                                    {
                                        var localFileHelper = new FileSystemHelper();

                                        // Metadata is read again from the staged copies with a
                                        // local helper, since the files now sit in the local tmp
                                        // folder rather than at the source.
                                        await UpdateDuaFilesMetadataFromTemp(localFileHelper, tmpFolderPath, package.Files);

                                        // The move task is saved before sending so a crash
                                        // mid-transfer leaves a row that
                                        // ProcessStoredPackagesAsync sends later; the cloned
                                        // config keeps the settings the package was staged with.
                                        var moveTask = new LorriNo.Move.Client.Models.MoveTask()
                                        {
                                            FolderPath = tmpFolderPath.FullName + Path.DirectorySeparatorChar, //directory can end on '\' without windows adding another, do not remove result.
                                            Package = package,
                                            MoveConfig = DeepClone(this.Config)
                                        };
                                        // CancellationToken.None lets the row be written even when
                                        // stopping has just been requested, so the staged files
                                        // stay tied to a move task.
                                        await _contextProxy.ExecuteAsync((context) =>
                                        {
                                            context.MoveTasks.Add(moveTask);
                                            return context.SaveChangesAsync(CancellationToken.None);
                                        });

                                        // The delivery factory comes from this round's scope,
                                        // which is disposed when the upload branch ends.
                                        var fileDeliveryHandlerFactory = scope.ServiceProvider.GetRequiredService<FileDeliveryHandlerFactory>();
                                        // ProcessMoveTask decides the row's fate: removed on
                                        // finish or successful rescue, marked paused on a malware
                                        // scan, kept otherwise.
                                        var transferResult = await ProcessMoveTask(fileDeliveryHandlerFactory, _contextProxy, moveTask);

                                        // If the package was paused for malware scanning, we keep its source files in place
                                        // until it has been scanned and finally sent.
                                        if (transferResult.FailureReason != Status.ScanningForMalware)
                                        {
                                            // Runs for every outcome except a malware pause: the
                                            // package's files are marked resolved with the error
                                            // service and dropped from _errorFiles, so they are
                                            // not saved as errors again.
                                            var errorService = scope.ServiceProvider.GetRequiredService<IErrorService>();
                                            var resolvedFiles = await errorService.ReportSourceErrorFilesResolved(this.Config.Guid, package.Files, _stoppingToken);
                                            foreach (var filename in resolvedFiles)
                                            {
                                                _errorFiles.Remove(filename);
                                            }
                                        }
                                    }
                                }
                                else if (_enoughAvailableSpace && filterResult.FailureReason == FailureReason.NotEnoughSpace)
                                {
                                    // The flag stops the same space error being reported every
                                    // round until an upload is allowed again.
                                    _enoughAvailableSpace = false;
                                    _logger.LogInformation($"Could not upload files: {filterResult.ReasonDescription}");
                                    await ReportTaskError(filterResult.ReasonDescription, TaskErrorCode.NotEnoughDiskSpace);
                                }
                                else if (filterResult.FailureReason != FailureReason.NotEnoughSpace)
                                {
                                    // Any other refusal disables uploading until
                                    // ParametersChanged; it is logged but not reported as a task
                                    // error.
                                    _logger.LogInformation($"Could not upload files: {filterResult.ReasonDescription}");
                                    _canUpload = false;
                                }
                                // Clears the batch on refusal too; after a successful stage
                                // MoveFilesToTempFolder has already emptied it.
                                _files.Clear();
                            }
                        }

                        // Saved every round, including errors found while filtering when uploads
                        // are blocked.
                        await ReportErrorFiles();

                        if (!_stoppingToken.IsCancellationRequested)
                        {
                            try
                            {
                                // Normal pause between rounds; only a delay that ends without
                                // cancellation continues the loop.
                                await Task.Delay(_timeToFilterAndMove, _stoppingToken);
                                continue;
                            }
                            catch (TaskCanceledException)
                            {
                                // Stopping the service.
                            }
                        }
                        // Reached only after cancellation, either already requested or raised by
                        // the delay.
                        break;
                    }
                    finally
                    {
                        // Disposed on every exit from the round, including continue and break.
                        if (fileHelper is not null) await fileHelper.DisposeAsync();
                    }
                }
            }
            finally
            {
                // Detaches the handler even when start-up throws.
                filterService.ParametersChanged -= ParametersChanged;
            }
        }
        finally
        {
            // Release the waiters however polling ended.
            Finished.TrySetResult(true);
        }
    }

    /// <summary>
    /// Builds the tmp root with a trailing separator, as move tasks store FolderPath, and refreshes
    /// each file's metadata in turn; the first failure stops the rest and propagates to the caller.
    /// </summary>
    internal async Task UpdateDuaFilesMetadataFromTemp(IFileSystemHelper fileSystemHelper, DirectoryInfo tmpFolderPath, IEnumerable<DuaFile> duaFiles)
    {
        var tempDirectoryName = tmpFolderPath.FullName + Path.DirectorySeparatorChar;
        foreach (var duaFile in duaFiles)
        {
            await FileUtils.UpdateDuaFileMetadata(duaFile, tempDirectoryName, fileSystemHelper, _stoppingToken);
        }
    }

    /// <summary>
    /// Exceptions from FilterFiles are turned into task errors: access denied gets its own code,
    /// SMB errors are mapped by NT status, e.g. STATUS_LOGON_FAILURE gives IllegalUsernamePwd, and
    /// anything else is reported as Unknown. The false return tells the loop to back off.
    /// </summary>
    private async Task<bool> TryFilteringFiles(IFileSystemHelper fileHelper)
    {
        try
        {
            await FilterFiles(fileHelper);
            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning($"Failed to filter files, reason: {ex.Message}.");
            await ReportTaskError(ex.Message, TaskErrorCode.AccessDeniedOrEncryptionFailure);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Failed to filter files, reason: {ex.Message}.");
            if (ex is Samba2Exception sambaException)
            {
                // Same mapping as in CreateBasePath; an unlisted status such as
                // STATUS_CANNOT_DELETE becomes Unknown.
                var taskErrorCode = sambaException.Status switch
                {
                    NTStatus.STATUS_BAD_NETWORK_NAME => TaskErrorCode.UnableToConnect,
                    NTStatus.STATUS_ACCESS_DENIED => TaskErrorCode.AccessDeniedOrEncryptionFailure,
                    NTStatus.STATUS_LOGON_FAILURE => TaskErrorCode.IllegalUsernamePwd,
                    _ => TaskErrorCode.Unknown
                };
                await ReportTaskError(sambaException.GetFormattedMessage(), taskErrorCode);
            }
            else
            {
                await ReportTaskError(ex.Message, TaskErrorCode.Unknown);
            }
            return false;
        }
    }

    /// <summary>
    /// Hands this round's filtered names to the error service and removes whatever names it returns
    /// from _errorFiles; _allFiles is emptied afterwards for the next round.
    /// </summary>
    private async Task ResolveRemovedErrorFiles()
    {
        using var scope = _services.CreateScope();
        var errorService = scope.ServiceProvider.GetRequiredService<IErrorService>();
        var errorFilesRemoved = await errorService.ResolveRemovedFiles(this.Config.Guid, _allFiles, _stoppingToken);
        foreach (var errorFile in errorFilesRemoved)
        {
            _errorFiles.Remove(errorFile);
        }
        _allFiles.Clear();
    }

    /// <summary>
    /// Creates the base folder on the source and enumerates it once, discarding the listing, so
    /// connection, credential and access problems surface at start-up as task errors.
    /// </summary>
    private async Task CreateBasePath(FileSystemHelperFactory fileSystemHelperFactory)
    {
        try
        {
            var fileHelper = fileSystemHelperFactory.CreateFileHelper(this.Config);
            try
            {
                await fileHelper.CreateFolder(_basePath, _stoppingToken);

                var _ = await FileUtils.EnumerateFiles(_basePath, fileHelper, _stoppingToken);
            }
            finally
            {
                await fileHelper.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            if (ex is Samba2Exception sambaException)
            {
                var taskErrorCode = sambaException.Status switch
                {
                    NTStatus.STATUS_BAD_NETWORK_NAME => TaskErrorCode.UnableToConnect,
                    NTStatus.STATUS_ACCESS_DENIED => TaskErrorCode.AccessDeniedOrEncryptionFailure,
                    NTStatus.STATUS_LOGON_FAILURE => TaskErrorCode.IllegalUsernamePwd,
                    _ => TaskErrorCode.Unknown
                };
                await ReportTaskError(sambaException.GetFormattedMessage(), taskErrorCode);
            }
            else
            {
                await ReportTaskError(ex.Message, TaskErrorCode.Unknown);
            }
            // Rethrown after reporting, so a start-up failure ends StartPollingAsync instead of
            // entering the loop.
            throw;
        }
    }

    /// <summary>
    /// Each task error goes through a short-lived scope, so the error service is resolved fresh per
    /// call.
    /// </summary>
    private async Task ReportTaskError(string errorText, TaskErrorCode taskErrorCode)
    {
        using var scope = _services.CreateScope();
        var errorService = scope.ServiceProvider.GetRequiredService<IErrorService>();
        await errorService.SaveTaskError(this.Config.Guid, taskErrorCode, errorText, true, _stoppingToken);
    }

    /// <summary>
    /// Called at start-up, after each successful filter, and before staging a package.
    /// </summary>
    private async Task ReportTaskResolved()
    {
        using var scope = _services.CreateScope();
        var errorService = scope.ServiceProvider.GetRequiredService<IErrorService>();
        await errorService.ReportTaskErrorResolved(this.Config.Guid, true, _stoppingToken);
    }

    /// <summary>
    /// Skips the scope and the call when there is nothing to save; the dictionary is not cleared
    /// here, so the same entries are sent every round until they are resolved.
    /// </summary>
    private async Task ReportErrorFiles()
    {
        if (_errorFiles.Any())
        {
            using var scope = _services.CreateScope();
            var errorService = scope.ServiceProvider.GetRequiredService<IErrorService>();
            await errorService.SaveSourceErrorFiles(this.Config.Guid, _errorFiles.Values, _stoppingToken);
        }
    }

    /// <summary>
    /// Only lifts the block set by a refused upload; it does not touch _forbidden or
    /// _enoughAvailableSpace.
    /// </summary>
    private void ParametersChanged(object? sender, EventArgs e)
    {
        _canUpload = true;
    }
    /// <summary>
    /// Sends one stored or new move task and settles what follows: an unfinished RequestError moves
    /// the staged files to the error folder and removes the row if that worked; ScanningForMalware
    /// marks the row paused; Forbidden sets _forbidden; a finished transfer deletes the tmp folder
    /// and removes the row. Other outcomes leave the row for a later ProcessStoredPackagesAsync.
    /// </summary>
    private async Task<TransferStatus> ProcessMoveTask(
        FileDeliveryHandlerFactory fileDeliveryHandlerFactory,
        DbContextProxy<FileTransferContext> contextProxy,
        LorriNo.Move.Client.Models.MoveTask moveTask
        )
    {

        var tmpFolderPath = new DirectoryInfo(moveTask.FolderPath);

        var postHttpClient = fileDeliveryHandlerFactory.CreateFileDeliveryHandler(this.Config);
        var transferResult = await postHttpClient.TryPostUntilSuccess(moveTask, _stoppingToken);

        // The row is kept when the rescue fails, so the package is loaded and sent again later
        // instead of losing its files.
        if (!transferResult.Finished && transferResult.FailureReason == Status.RequestError)
        {
            var rescued = MoveFilesToErrorDir(moveTask.Package?.Guid, tmpFolderPath);
            if (rescued)
            {
                await TryRemoveMoveTask(contextProxy, moveTask);
            }
        }

        if (transferResult.FailureReason == Status.ScanningForMalware)
        {
            // The package pauses itself until the malware scan is finished, but the move task entry remains,
            // so the package state is kept if the client is restarted in the meantime.
            await PausePackageAsync(contextProxy, moveTask);
        }
        else if (transferResult.FailureReason == Status.Forbidden)
        {
            // The polling loop checks this and then stops staging and sending.
            _forbidden = true;
        }
        else if (transferResult.Finished)
        {
            // A tmp folder that cannot be deleted is only logged; the row is removed anyway, and a
            // later orphan sweep meets the folder without a move task.
            try
            {
                MoveFolderHelper.DeleteTmpFolder(this.Config.Guid, tmpFolderPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception when deleting the temp folder: " + ex.Message);
            }

            await TryRemoveMoveTask(contextProxy, moveTask);
        }
        return transferResult;
    }

    /// <summary>
    /// Sets the flag on the in-memory task and, through ExecuteUpdateAsync, directly on the stored
    /// row without change tracking; a count of 0 means no row with that Id was left.
    /// </summary>
    internal async Task PausePackageAsync(DbContextProxy<FileTransferContext> contextProxy, LorriNo.Move.Client.Models.MoveTask moveTask)
    {
        moveTask.Paused = true;
        var moveTaskId = moveTask.Id;
        var updated = await contextProxy.ExecuteAsync((context) =>
        {
            return context.MoveTasks
                .Where(x => x.Id == moveTaskId)
                .ExecuteUpdateAsync(setters => setters.SetProperty(x => x.Paused, true));
        });
        if (updated == 0)
        {
            _logger.LogDebug("Package {PackageId} is being scanned for malware, but its move task row is already gone.", moveTask.Package?.Guid);
        }
    }

    /// <summary>
    /// Removal errors are logged and swallowed so callers carry on; the row then stays and is
    /// loaded again by a later ProcessStoredPackagesAsync.
    /// </summary>
    private async Task TryRemoveMoveTask(DbContextProxy<FileTransferContext> contextProxy, LorriNo.Move.Client.Models.MoveTask moveTask)
    {
        try
        {
            await contextProxy.ExecuteAsync((context) => context.RemoveMoveTask(moveTask));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not remove move task for package {PackageId}: {Message}", moveTask?.Package?.Guid, ex.Message);
        }
    }

    /// <summary>
    /// Returns the rescuer's result; ProcessMoveTask removes the row only on true.
    /// </summary>
    internal bool MoveFilesToErrorDir(Guid? packageGuid, DirectoryInfo tmpFolderPath)
    {
        return ErrorFileRescuer.TryRescueToErrorFiles(this.Config.Guid, packageGuid, tmpFolderPath, _logger);
    }

    /// <summary>
    /// Loads every move task of this config, lowest Id first, with the package files, error files
    /// and the full stored config graph needed to send it. AsSplitQuery runs the many includes as
    /// separate queries rather than one joined query whose row count multiplies with each
    /// collection.
    /// </summary>
    private async Task<LorriNo.Move.Client.Models.MoveTask[]> LoadStoredMoveTasks(DbContextProxy<FileTransferContext> contextProxy)
    {
        var moveTasks = await contextProxy.ExecuteAsync((context) =>
            context.MoveTasks
                .AsSplitQuery()
                .Include(x => x.Package).ThenInclude(x => x!.Files)
                .Include(x => x.Package).ThenInclude(x => x!.ErrorFiles)
                .Include(x => x.MoveConfig).ThenInclude(x => x!.TransferRules).ThenInclude(x => x!.Providers)
                .Include(x => x.MoveConfig).ThenInclude(x => x!.WindowsShareLocation).ThenInclude(x => x!.Credentials)
                .Include(x => x.MoveConfig).ThenInclude(x => x!.BackupLocation).ThenInclude(x => x!.WindowsShareLocation).ThenInclude(x => x!.Credentials)
                .Where(x => x.MoveConfig.Guid == this.Config.Guid)
                .OrderBy(x => x.Id)
                .ToArrayAsync()
        );
        return moveTasks;
    }

    // Sends packages stored in the database by an earlier run. Packages still being scanned for malware
    // are left alone, the next poll sends whatever is no longer paused.
    // Move tasks stored in the database are the source of truth for a package being delivered.
    private async Task ProcessStoredPackagesAsync(DbContextProxy<FileTransferContext> contextProxy)
    {
        var moveTasks = await LoadStoredMoveTasks(contextProxy);

        // Tasks are handled one at a time in Id order; a failure on one is logged by the catch
        // below and the rest still run.
        foreach (var moveTask in moveTasks)
        {
            // Paused rows wait for the malware scan; inside the loop IsPaused keeps this method
            // from running while such a row exists, so this mainly matters for the start-up call.
            if (moveTask.Paused)
            {
                _logger.LogDebug("Package {PackageId} of task {TaskName} is suspended because of malware scanning in the Garrato Cloud, not sending it.", moveTask.Package?.Guid, this.Config.Name);
                continue;
            }

            try
            {
                var tmpFolderPath = new DirectoryInfo(moveTask.FolderPath);
                // A row whose folder is gone has nothing to send, so it is removed rather than
                // retried every round.
                if (!tmpFolderPath.Exists)
                {
                    _logger.LogWarning("Package {PackageId} of task {TaskName} has no tmp folder left, deleting the task.", moveTask.Package?.Guid, this.Config.Name);
                    await TryRemoveMoveTask(contextProxy, moveTask);
                    continue;
                }

                using var scope = _services.CreateScope();
                var fileDeliveryHandlerFactory = scope.ServiceProvider.GetRequiredService<FileDeliveryHandlerFactory>();
                // The stored config copy is aligned with the current config before each send.
                await RefreshStoredMoveConfigAsync(contextProxy, moveTask);
                await ProcessMoveTask(fileDeliveryHandlerFactory, contextProxy, moveTask);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not send stored package {PackageId} for task {TaskName}, leaving it for the next poll: {Message}", moveTask.Package?.Guid, this.Config.Name, ex.Message);
            }
        }
    }

    // A stored move task keeps a copy of the config from when it was staged.
    // Its transfer rules and disabled flag are brought in line with the current config before sending.
    private async Task RefreshStoredMoveConfigAsync(DbContextProxy<FileTransferContext> contextProxy, LorriNo.Move.Client.Models.MoveTask moveTask)
    {
        // Nothing is written when the disabled flag and transfer rules already match.
        var disabled = this.Config.Disabled;
        if (moveTask.MoveConfig.Disabled == disabled
            && StoredRulesMatch(moveTask.MoveConfig.TransferRules, this.Config.TransferRules))
        {
            return;
        }

        var storedConfigId = moveTask.MoveConfig.Id;
        // The rules are copied from the current config and prepared as new rows: Id 0 on the rules
        // and on each provider makes EF insert them, and the foreign key ties them to the stored
        // config copy. Example: a stored config with Id 7 gets fresh rules with MoveConfigId 7.
        var refreshedRules = DeepClone(this.Config.TransferRules);
        if (refreshedRules != null)
        {
            refreshedRules.Id = 0;
            refreshedRules.MoveConfig = null;
            refreshedRules.MoveConfigId = storedConfigId;
            foreach (var provider in refreshedRules.Providers ?? Array.Empty<Provider>())
            {
                provider.Id = 0;
            }
        }

        // Old rules and their providers are deleted and the new rules added in one SaveChanges;
        // Disabled is then set with a direct update. When the current config has no rules, the
        // stored ones stay and only Disabled is updated.
        await contextProxy.ExecuteAsync(async context =>
        {
            if (refreshedRules != null)
            {
                var storedRules = await context.TransferRules
                    .Include(x => x.Providers)
                    .Where(x => x.MoveConfigId == storedConfigId)
                    .ToListAsync();
                context.Providers.RemoveRange(storedRules.SelectMany(x => x.Providers ?? Enumerable.Empty<Provider>()));
                context.TransferRules.RemoveRange(storedRules);
                context.TransferRules.Add(refreshedRules);
                await context.SaveChangesAsync(_stoppingToken);
            }

            await context.MoveConfigs
                .Where(x => x.Id == storedConfigId)
                .ExecuteUpdateAsync(setters => setters.SetProperty(x => x.Disabled, disabled));
        });

        // The in-memory task is updated too, since ProcessMoveTask sends this object right after.
        moveTask.MoveConfig.TransferRules = refreshedRules;
        moveTask.MoveConfig.Disabled = disabled;
    }

    // Matching providers (and their credentials) means the stored config is still what the client would send today.
    private static bool StoredRulesMatch(TransferRules? stored, TransferRules? current)
    {
        // Both null counts as a match and one null as a mismatch. Rules without a Providers list
        // never match, which forces a rewrite; otherwise the result is whatever
        // TransferRules.Equals decides.
        if (stored == null || current == null) return stored == null && current == null;
        if (stored.Providers == null || current.Providers == null) return false;
        return stored.Equals(current);
    }

    // Runs at most once per OrphanSweepInterval, retried sooner while a stage could not be resolved.
    internal async Task SweepOrphanedPackagesAsync()
    {
        // Time gate: returns at once until _nextOrphanSweepUtc; the flag is cleared before
        // recovery so only this sweep's failures count.
        if (DateTime.UtcNow < _nextOrphanSweepUtc) return;
        _orphanSweepUnresolved = false;
        await RecoverOrphanedPackagesAsync(_contextProxy);
        // Example: a sweep at time T that hit a failure schedules the next one at T plus one hour
        // under the default retry interval; a clean sweep schedules it at T plus one day.
        _nextOrphanSweepUtc = DateTime.UtcNow + (_orphanSweepUnresolved ? OrphanSweepRetryInterval : OrphanSweepInterval);
    }

    // v15 stages each package in its own folder. Three things can be stranded in Out:
    //  - tmp folders whose package has no move task, for example after a crash, a rescue that
    //    only removed the move task rows, or a v14 install;
    //  - packaged output from packages whose tmp folder has been deleted;
    //  - files a v14 build moved into the shared tmp folder, all packages together with no per package meta data.
    // Each is recovered or cleaned up, so the directories do not keep growing.
    internal async Task RecoverOrphanedPackagesAsync(DbContextProxy<FileTransferContext> contextProxy)
    {
        // Three phases share one set of stored folders: per-package tmp folders without a move
        // task are recovered, then the shared tmp folder, then packaged output without a stored
        // package is deleted. Failures in the first two phases are caught per item and mark the
        // sweep unresolved; anything else aborts the sweep and is logged.
        try
        {
            var storedPackages = await LoadStoredPackagesAsync(contextProxy);
            // Folder paths are compared without trailing separators and ignoring case, so
            // "C:\Out\Tmp\" from the database matches "c:\out\tmp" from the directory listing.
            var storedFolders = new HashSet<string>(
                storedPackages.Select(x => NormalizeFolderPath(x.FolderPath)),
                StringComparer.OrdinalIgnoreCase);

            // The listing is copied to an array first because recovery renames, moves or deletes
            // these folders while the loop runs.
            foreach (var tmpFolderPath in MoveFolderHelper.EnumeratePackageTmpFolders(this.Config).ToArray())
            {
                // Folders that already have a move task are left to ProcessStoredPackagesAsync.
                if (storedFolders.Contains(NormalizeFolderPath(tmpFolderPath.FullName))) continue;

                var packageId = MoveFolderHelper.TryGetTmpFolderPackageId(tmpFolderPath);
                if (packageId == null) continue; // Not created by this build.

                try
                {
                    // Each folder is recovered on its own; one failure marks the sweep for retry
                    // without stopping the others.
                    await RecoverTmpFolderPackageAsync(contextProxy, tmpFolderPath, packageId.Value);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not recover package {PackageId} in {Path}, leaving its files staged: {Message}", packageId, tmpFolderPath.FullName, ex.Message);
                    _orphanSweepUnresolved = true;
                }
            }

            try
            {
                // storedFolders was built before the per-package recovery; the shared tmp folder
                // is skipped when a stored move task already points at it.
                await AdoptLegacyTmpFolderAsync(contextProxy, storedFolders);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not recover the shared tmp folder, leaving its files staged: {Message}", ex.Message);
                _orphanSweepUnresolved = true;
            }

            // Load the packages again, recovery may have created packages needing their output too.
            ReapOrphanedPackagedDirectories(await LoadStoredPackagesAsync(contextProxy));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Attempt to recover orphaned packages failed, continuing without recovery.");
            _orphanSweepUnresolved = true;
        }
    }

    /// <summary>
    /// Only each task's folder and package Guid are read; the cast to Guid? gives null for a task
    /// with no package.
    /// </summary>
    private async Task<StoredPackage[]> LoadStoredPackagesAsync(DbContextProxy<FileTransferContext> contextProxy)
    {
        var storedTasks = await contextProxy.ExecuteAsync(context => context.MoveTasks
            .Where(x => x.MoveConfig.Guid == this.Config.Guid)
            .Select(x => new { x.FolderPath, PackageGuid = (Guid?)x.Package!.Guid })
            .ToArrayAsync());
        return storedTasks.Select(x => new StoredPackage(x.FolderPath, x.PackageGuid)).ToArray();
    }

    // Packaged directories are named after their package Id; those without a stored package are deleted.
    // Runs after the tmp folder sweep, so stranded tmp folders have a move task again by now.
    private void ReapOrphanedPackagedDirectories(StoredPackage[] storedPackages)
    {
        // Directory names are compared with each package Guid in "N" form, 32 hex digits without
        // hyphens, ignoring case; tasks without a package add nothing.
        var storedPackageDirectories = new HashSet<string>(
            storedPackages.Where(x => x.PackageGuid.HasValue)
                .Select(x => x.PackageGuid!.Value.ToString("N")),
            StringComparer.OrdinalIgnoreCase);

        foreach (var packagedDirectory in MoveFolderHelper.EnumeratePackagedDirectories(this.Config.Guid))
        {
            if (storedPackageDirectories.Contains(packagedDirectory.Name)) continue;

            _logger.LogDebug("Deleting packed output {Path}: its package is no longer stored.", packagedDirectory.FullName);
            // Deletion goes through TryDeleteDirectory; a directory it cannot remove is met again
            // next sweep.
            MoveFolderHelper.TryDeleteDirectory(packagedDirectory.FullName);
        }
    }

    /// <summary>
    /// The staged files are listed relative to the folder, their metadata is read from disk, and
    /// the server is asked what the package is. Only a Send resolution renames the folder to the
    /// chosen package Id and stores a new move task, which the next ProcessStoredPackagesAsync
    /// sends.
    /// </summary>
    private async Task RecoverTmpFolderPackageAsync(DbContextProxy<FileTransferContext> contextProxy, DirectoryInfo tmpFolderPath, Guid packageId)
    {
        var movedFiles = BuildDuaFiles(tmpFolderPath, FileUtils.DirSearch(tmpFolderPath.FullName));
        // A folder with no files is simply removed.
        if (!movedFiles.Any())
        {
            TryDeleteStagedFolder(tmpFolderPath);
            return;
        }

        _logger.LogWarning("Found package {PackageId} in {Path} with no corresponding database entry, recovering.", packageId, tmpFolderPath.FullName);

        var fileHelper = new FileSystemHelper();
        await UpdateDuaFilesMetadataFromTemp(fileHelper, tmpFolderPath, movedFiles);

        var resolution = await ResolveOrphanAsync(packageId, movedFiles);
        // Send is the only action that falls through to recovery below.
        switch (resolution.Action)
        {
            case OrphanAction.LeaveStaged:
                // Lost contact with the server, retried next sweep.
                return;
            case OrphanAction.CleanUpOnly:
                // Already delivered.
                TryDeleteStagedFolder(tmpFolderPath);
                return;
            case OrphanAction.Preserve:
                // Package was cancelled by Garrato, file them as cancelled rather than resending them.
                TryMoveStagedFolderToCancelled(tmpFolderPath, packageId);
                return;
        }

        // No recovery if the package cannot be renamed, the next sweep tries again.
        try
        {
            // Renaming first keeps the folder named after the package the move task will carry; if
            // the rename fails no row is written, so the folder is still an orphan at the next
            // sweep.
            tmpFolderPath = MoveFolderHelper.RenamePackageTmpFolder(this.Config.Guid, tmpFolderPath, resolution.PackageId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not rename the tmp folder of package {PackageId} to {NewPackageId}, leaving its files staged: {Message}", packageId, resolution.PackageId, ex.Message);
            _orphanSweepUnresolved = true;
            return;
        }

        // FinishedUploadingMetadata follows the server's answer: true when the server already knew
        // these files under the chosen Id.
        var package = new Package()
        {
            Guid = resolution.PackageId,
            LorriNoId = this.Config.Guid,
            Timestamp = DateTime.UtcNow,
            Files = movedFiles,
            ErrorFiles = Enumerable.Empty<DuaFile>(),
            FinishedDownloading = true,
            FinishedUploadingMetadata = resolution.ServerHasMetadata,
        };
        var moveTask = new LorriNo.Move.Client.Models.MoveTask()
        {
            FolderPath = tmpFolderPath.FullName + Path.DirectorySeparatorChar, //directory can end on '\' without windows adding another, do not remove result.
            Package = package,
            MoveConfig = DeepClone(this.Config)
        };
        // Uses the stopping token, so a shutdown here leaves the folder unrecovered until the next
        // sweep.
        await contextProxy.ExecuteAsync((context) =>
        {
            context.MoveTasks.Add(moveTask);
            return context.SaveChangesAsync(_stoppingToken);
        });
        _logger.LogInformation("Recovered staged package {PackageId} with {Count} files.", package.Guid, movedFiles.Count);
    }

    /// <summary>
    /// Deletion failures are logged at debug level only and do not mark the sweep unresolved.
    /// </summary>
    private void TryDeleteStagedFolder(DirectoryInfo tmpFolderPath)
    {
        try
        {
            MoveFolderHelper.DeleteTmpFolder(this.Config.Guid, tmpFolderPath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to delete the tmp folder {Path}, leaving it staged", tmpFolderPath.FullName);
        }
    }

    // Cancelled packages keep their content where users and the mover can find it.
    private void TryMoveStagedFolderToCancelled(DirectoryInfo tmpFolderPath, Guid packageId)
    {
        // Files are moved one by one into the cancelled folder, keeping their relative layout,
        // with each target name passed through AddDateTimeToLocalNameIfExists. The tmp folder is
        // deleted only when MoveFolderHelper reports no content left; any failure leaves the
        // remaining files staged and marks the sweep for retry.
        try
        {
            using var scope = _services.CreateScope();
            var pathService = scope.ServiceProvider.GetRequiredService<PathService>();
            var cancelledFolder = MoveFolderHelper.GetCancelledPackageDirectory(pathService.SanitizeConfigName(this.Config.Name), packageId);

            foreach (var file in tmpFolderPath.GetFiles("*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(tmpFolderPath.FullName, file.FullName);
                var destination = Path.Combine(cancelledFolder, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                file.MoveTo(FileUtils.AddDateTimeToLocalNameIfExists(destination));
            }

            _logger.LogInformation("Moved the staged files of cancelled package {PackageId} to {Path}.", packageId, cancelledFolder);
            if (!MoveFolderHelper.HasTmpFolderContent(this.Config.Guid, tmpFolderPath))
            {
                TryDeleteStagedFolder(tmpFolderPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not move the staged files of cancelled package {PackageId} to the cancelled folder, leaving them staged: {Message}", packageId, ex.Message);
            _orphanSweepUnresolved = true;
        }
    }

    /// <summary>
    /// Decides what to do with one orphaned folder: a package unknown to the server is sent under
    /// the same Id without metadata; Cancelling is acknowledged and then preserved;
    /// TransmissionCompleted is cleaned up; Cancelled or Invalidated is preserved; otherwise the
    /// staged files are matched against registered packages and sent under the match or a new Guid.
    /// Any exception gives LeaveStaged.
    /// </summary>
    private async Task<OrphanResolution> ResolveOrphanAsync(Guid packageId, List<DuaFile> stagedFiles)
    {
        try
        {
            using var scope = _services.CreateScope();
            var moveServerService = scope.ServiceProvider.GetRequiredService<IMoveServerService>();
            var state = await moveServerService.GetPackageState(packageId, _stoppingToken);
            if (state == null)
            {
                // The server has never heard of this package, so it is sent under the same package Id.
                return new OrphanResolution(OrphanAction.Send, packageId, false);
            }

            // The acknowledgement does not return; the IsFinalStatus check below then chooses
            // Preserve for Cancelling.
            if (state.InstallationStatus == PackageTransmissionStatus.Cancelling)
            {
                // Garrato is cancelling the package, acknowledge it and file the staged files as cancelled.
                await AcknowledgeCancellationAsync(moveServerService, packageId);
            }

            // Checked before IsFinalStatus, which also lists TransmissionCompleted, so a delivered
            // package is deleted rather than preserved.
            if (state.InstallationStatus == PackageTransmissionStatus.TransmissionCompleted)
            {
                _logger.LogInformation("Package {PackageId} is already delivered, deleting its staged files.", packageId);
                return new OrphanResolution(OrphanAction.CleanUpOnly, packageId, true);
            }

            if (IsFinalStatus(state.InstallationStatus))
            {
                _logger.LogInformation("Package {PackageId} is {Status} on the server, moving its staged files to the cancelled folder.", packageId, state.InstallationStatus);
                return new OrphanResolution(OrphanAction.Preserve, packageId, true);
            }

            // The staged files are only sent as the package when the server recognises them.
            var therMatchingPackageGuid = await moveServerService.FindPackageId(stagedFiles, this.Config.Guid, _stoppingToken);
            // A match on the same Id means the server holds this package's metadata, so it is sent
            // under that Id.
            if (therMatchingPackageGuid == packageId)
            {
                return new OrphanResolution(OrphanAction.Send, packageId, true);
            }

            // The files belong to another registered package; that Id is used and the caller
            // renames the folder to it.
            if (therMatchingPackageGuid != null)
            {
                _logger.LogWarning("Files staged for package {PackageId} are registered as package {MatchedPackageId}, sending them as that package.", packageId, therMatchingPackageGuid);
                return new OrphanResolution(OrphanAction.Send, therMatchingPackageGuid.Value, true);
            }

            // No registered package matches, so a new Id is made and the server is marked as not
            // having its metadata.
            var newPackageGuid = Guid.NewGuid();
            _logger.LogWarning("Package {PackageId} is {Status} on the server but its staged files no longer match what was registered, sending them as new package {NewPackageId}.", packageId, state.InstallationStatus, newPackageGuid);
            return new OrphanResolution(OrphanAction.Send, newPackageGuid, false);
        }
        catch (Exception ex)
        {
            // Catches cancellation too; the folder stays and the sweep is marked for retry.
            _logger.LogWarning(ex, "Could not ask the server about package {PackageId}, leaving its files staged: {Message}", packageId, ex.Message);
            _orphanSweepUnresolved = true;
            return new OrphanResolution(OrphanAction.LeaveStaged, packageId, false);
        }
    }

    // The move task still exists here, so the package never went through the normal cancellation handling.
    private async Task AcknowledgeCancellationAsync(IMoveServerService moveServerService, Guid packageId)
    {
        // Failures are only logged, so resolution still goes on to Preserve.
        try
        {
            await moveServerService.AcknowledgePackageCancelled(new PackageCancelledDto
            {
                PackageId = packageId,
                CancelType = CancelPackageType.Upload,
            }, _stoppingToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not acknowledge the cancellation of package {PackageId}: {Message}", packageId, ex.Message);
        }
    }

    /// <summary>
    /// Statuses that keep an orphaned folder from being sent again.
    /// </summary>
    private static bool IsFinalStatus(PackageTransmissionStatus status)
    {
        return status is PackageTransmissionStatus.Cancelled
            or PackageTransmissionStatus.Cancelling
            or PackageTransmissionStatus.Invalidated
            or PackageTransmissionStatus.TransmissionCompleted;
    }

    // Output from pre v15 builds went straight into the shared tmp folder, none of which belong to a package any more.
    private async Task AdoptLegacyTmpFolderAsync(DbContextProxy<FileTransferContext> contextProxy, HashSet<string> storedFolders)
    {
        // Wraps the shared tmp folder's loose content into one package when no move task already
        // points at that folder. The server is asked for a matching Id; on failure the files stay
        // in place.
        var sharedTmpFolder = MoveFolderHelper.GetMoveToBePackagedDirectory(this.Config);
        if (storedFolders.Contains(NormalizeFolderPath(sharedTmpFolder.FullName))) return;

        var legacyContent = MoveFolderHelper.EnumerateLegacyTmpFolderContent(this.Config).ToArray();
        if (!legacyContent.Any()) return;

        var movedFiles = BuildDuaFiles(sharedTmpFolder, legacyContent);
        _logger.LogWarning("Found {Count} files staged in the shared folder {Path} with no corresponding database entry, recovering.", movedFiles.Count, sharedTmpFolder.FullName);

        var fileHelper = new FileSystemHelper();
        await UpdateDuaFilesMetadataFromTemp(fileHelper, sharedTmpFolder, movedFiles);

        var resolution = await FindLegacySharedPackageIdAsync(movedFiles);
        if (resolution.Action == OrphanAction.LeaveStaged) return; // Lost contact with the server, retried next sweep.

        var package = new Package()
        {
            Guid = resolution.PackageId,
            LorriNoId = this.Config.Guid,
            Timestamp = DateTime.UtcNow,
            Files = movedFiles,
            ErrorFiles = Enumerable.Empty<DuaFile>(),
            FinishedDownloading = true,
            FinishedUploadingMetadata = resolution.ServerHasMetadata,
        };
        var moveTask = new LorriNo.Move.Client.Models.MoveTask()
        {
            FolderPath = sharedTmpFolder.FullName + Path.DirectorySeparatorChar, //directory can end on '\' without windows adding another, do not remove result.
            Package = package,
            MoveConfig = DeepClone(this.Config)
        };
        await contextProxy.ExecuteAsync((context) =>
        {
            context.MoveTasks.Add(moveTask);
            return context.SaveChangesAsync(_stoppingToken);
        });
        _logger.LogInformation("Recovered legacy shared package {PackageId} with {Count} files.", package.Guid, movedFiles.Count);
    }

    /// <summary>
    /// Matches files only, with no cancelled or delivered states, so every answer is Send;
    /// Guid.Empty comes only with LeaveStaged, and the caller returns before using the Id in that
    /// case.
    /// </summary>
    private async Task<OrphanResolution> FindLegacySharedPackageIdAsync(List<DuaFile> duaFiles)
    {
        try
        {
            using var scope = _services.CreateScope();
            var moveServerService = scope.ServiceProvider.GetRequiredService<IMoveServerService>();
            var packageGuid = await moveServerService.FindPackageId(duaFiles, this.Config.Guid, _stoppingToken);
            if (packageGuid != null) return new OrphanResolution(OrphanAction.Send, packageGuid.Value, true);

            _logger.LogInformation("No package matches the files in the shared tmp folder, sending them as a new package.");
            return new OrphanResolution(OrphanAction.Send, Guid.NewGuid(), false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not find a matching package Id for the shared tmp folder, leaving its files staged: {Message}", ex.Message);
            _orphanSweepUnresolved = true;
            return new OrphanResolution(OrphanAction.LeaveStaged, Guid.Empty, false);
        }
    }

    // Builds the file entries of staged files, with their paths relative to the staging root.
    private static List<DuaFile> BuildDuaFiles(DirectoryInfo root, IEnumerable<string> fullFilePaths)
    {
        // Example: root C:\Out\tmp\p and file C:\Out\tmp\p\sub\a.txt give Filename "a.txt" and
        // Path "sub\"; a file directly in the root gives a Path of just the separator, because
        // GetDirectoryName returns an empty string.
        var duaFiles = new List<DuaFile>();
        foreach (var fullFilePath in fullFilePaths)
        {
            var relativePath = Path.GetRelativePath(root.FullName, fullFilePath);
            var relativeFolder = Path.GetDirectoryName(relativePath);
            duaFiles.Add(new DuaFile()
            {
                Filename = Path.GetFileName(relativePath),
                Path = relativeFolder + Path.DirectorySeparatorChar
            });
        }
        return duaFiles;
    }

    // Path to match with MoveTask.FolderPath, which always ends with a directory separator.
    private static string NormalizeFolderPath(string? path)
    {
        // Trims any trailing separators and turns null into an empty string; "C:\Out\tmp\p\" and
        // "C:\Out\tmp\p" both become "C:\Out\tmp\p".
        return path?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) ?? string.Empty;
    }

    /// <summary>
    /// Moves each batched file from the source into a fresh folder named after a new package Guid,
    /// skipping files that vanished or changed since filtering and turning move errors into error
    /// files. Returns the package and its folder either way; when nothing moved, the folder is
    /// deleted and the package has no files, which the caller checks.
    /// </summary>
    internal async Task<(Package, DirectoryInfo)> MoveFilesToTempFolder(IFileSystemHelper fileHelper, FileSystemHelperFactory fileSystemHelperFactory)
    {
        // One tmp folder per package.
        // A crash between taking files and upload no longer strands them in a shared folder.
        var packageId = Guid.NewGuid();
        var tempFolder = MoveFolderHelper.GetPackageTmpFolder(this.Config, packageId);
        var tempDirectoryName = tempFolder.FullName + Path.DirectorySeparatorChar;

        var movedFiles = new List<DuaFile>();

        foreach (var (filename, duaFile) in _files)
        {
            // The full path is rebuilt from the file's relative Path and Filename under the source
            // base.
            var fullFilePath = FileUtils.GetFullFilePath(duaFile, _basePath);

            var lastWriteTime = await fileHelper.GetLastWriteTimeUtc(fullFilePath, _stoppingToken);
            // Compares the modification time recorded by FilterFiles with the current one; a file
            // written since then is not moved this round and, once _files is cleared, must pass
            // filtering again.
            if (await fileHelper.FileExists(fullFilePath, _stoppingToken) && duaFile.ModificationTime == lastWriteTime)
            {
                try
                {
                    _ = await FileUtils.MoveDuaFile(duaFile, tempDirectoryName, _basePath, fileHelper, _stoppingToken);
                    _logger.LogDebug(duaFile.Filename + " moved");
                    movedFiles.Add(duaFile);
                }
                catch (Exception ex)
                {

                    // Only the first failure per file is logged and recorded; later failures for a
                    // file already in _errorFiles are ignored until that entry is resolved.
                    if (!_errorFiles.TryGetValue(FileUtils.CombineFilePath(duaFile.Path, duaFile.Filename), out var errorFile))
                    {
                        _logger.LogError(ex, "Exception when moving file " + duaFile.Filename + " to temp folder.");

                        // STATUS_LOGON_FAILURE maps to AccessDeniedOrEncryptionFailure and
                        // STATUS_CANNOT_DELETE to AccessDenied; every other SMB status and every
                        // non-SMB exception map to Unknown.
                        var errorCode = ex is Samba2Exception sambaException
                            ? (sambaException.Status == NTStatus.STATUS_LOGON_FAILURE ? FileErrorCode.AccessDeniedOrEncryptionFailure
                                : (sambaException.Status == NTStatus.STATUS_CANNOT_DELETE ? FileErrorCode.AccessDenied
                                : FileErrorCode.Unknown))
                            : FileErrorCode.Unknown;

                        // Missing file or folder errors get a note that the item may have been
                        // moved or deleted in the meantime.
                        var exceptionText = ex switch
                        {
                            FileNotFoundException _ => ex.Message + " File might be moved or deleted during Move process.",
                            DirectoryNotFoundException _ => ex.Message + " Folder(s) might be moved or deleted during Move process.",
                            _ => ex.Message
                        };

                        _errorFiles[FileUtils.CombineFilePath(duaFile.Path, duaFile.Filename)] = new ErrorFileDto
                        {
                            Path = duaFile.Path,
                            Name = duaFile.Filename,
                            ConfigComputedId = this.Config.Guid,
                            Error = true,
                            ErrorCode = errorCode,
                            ErrorText = exceptionText,
                            ModTime = duaFile.ModificationTime,
                            Size = duaFile.Size
                        };
                    }

                }
            }
        }
        // Failed and skipped files leave the batch as well as moved ones.
        _files.Clear();

        if (movedFiles.Any())
        {
            _logger.LogInformation("Moved {Count} files: {Files} from {BasePath} to temp folder {Directory}", movedFiles.Count(), string.Join(", ", movedFiles.Select(x => x.Filename)), _basePath, tempDirectoryName);

            // Backup failures are logged and the package is still sent.
            if (this.Config.UseBackup)
            {
                try
                {
                    await MoveFilesToBackUpDirectory(tempFolder, movedFiles, fileSystemHelperFactory);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Could not take back up of files: {Files}", string.Join(", ", movedFiles.Select(x => x.Filename)));
                }
            }

        }
        else
        {
            // Nothing moved, so the empty per package folder is of no use, remove it again.
            tempFolder.Delete(true);
        }

        // FinishedUploadingMetadata is left at its default here; recovered packages set it from
        // the server's answer.
        return (new Package()
        {
            Guid = packageId,
            LorriNoId = this.Config.Guid,
            Timestamp = DateTime.UtcNow,
            Files = movedFiles,
            ErrorFiles = Enumerable.Empty<DuaFile>(),
            FinishedDownloading = true,
        }, tempFolder);
    }

    /// <summary>
    /// Copies each staged file from the tmp folder to the backup location, recreating its relative
    /// folder and passing the target name through AddDateTimeToNameIfExists. A file that fails to
    /// copy is logged and skipped, and the backup helper is disposed however the method ends.
    /// </summary>
    private async Task MoveFilesToBackUpDirectory(DirectoryInfo temp, List<DuaFile> movedFiles, FileSystemHelperFactory fileSystemHelperFactory)
    {
        if (movedFiles.Any())
        {
            var backupFileHelper = fileSystemHelperFactory.CreateBackupFileHelper(this.Config.BackupLocation);

            try
            {
                var basePath = FileUtils.GetBackupBasePath(this.Config);
                _logger.LogInformation("Copying files to back up directory " + basePath + ".");
                await backupFileHelper.CreateFolder(basePath, _stoppingToken);

                var movedToBackup = new List<DuaFile>();

                foreach (var file in movedFiles)
                {
                    // CreateDirectories runs outside the per-file try, so a failure there ends the
                    // whole backup, which MoveFilesToTempFolder then logs.
                    var filePath = await FileUtils.CreateDirectories(basePath, file.Path, backupFileHelper, _stoppingToken);

                    var backupFilePath = await FileUtils.AddDateTimeToNameIfExists(backupFileHelper, Path.Combine(filePath, file.Filename), _stoppingToken);

                    try
                    {
                        var fileToBeMovedToBackupDirectory = FileUtils.GetFullFilePath(file, temp.FullName);

                        // Read from the local staged copy, since the source file has already been
                        // moved.
                        using (var fileStream = File.OpenRead(fileToBeMovedToBackupDirectory))
                        {
                            await FileUtils.WriteFileToDisk(backupFilePath, file, fileStream, backupFileHelper, _stoppingToken);
                            movedToBackup.Add(file);
                            _logger.LogDebug($"Successfully copied {Path.GetFileName(fileToBeMovedToBackupDirectory)} to {Path.GetDirectoryName(fileToBeMovedToBackupDirectory)}.");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Could not copy file {file.Filename} to backup folder.");
                        continue;
                    }
                }

                _logger.LogInformation("Copied {Count} files: {Files} from {Source} to back up folder {Destination}", movedToBackup.Count(), string.Join(", ", movedToBackup.Select(x => x.Filename)), _basePath, basePath);
            }
            finally
            {
                if (backupFileHelper is not null) await backupFileHelper.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Example: with _basePath "C:\src" and filePath "C:\src\a\b.txt", Filename is "b.txt" and Path
    /// "a\". Hash starts as the "NO_HASH" marker; FilterFiles fills in the real hash only for files
    /// it accepts into the batch.
    /// </summary>
    internal async Task<DuaFile> CreateDuaFile(string filePath, IFileSystemHelper fileHelper)
    {
        DuaFile duaFile = new()
        {
            Filename = Path.GetFileName(filePath),
            Path = Path.GetDirectoryName(Path.GetRelativePath(_basePath, filePath))! + Path.DirectorySeparatorChar,
            Hash = "NO_HASH",
            Size = await FileUtils.ReadSize(filePath, fileHelper, _stoppingToken),
            ModificationTime = await fileHelper.GetLastWriteTimeUtc(filePath, _stoppingToken)
        };
        return duaFile;
    }
    /// <summary>
    /// Works in two passes. First every enumerated file is checked against the globs, the backup
    /// folder and MaxFileSize, and recorded in _allFiles. Then each match is rechecked if already
    /// batched, or else weighed for the batch: it must be old enough, within PackageLimit on its
    /// own, and fit the remaining size and count limits. The first file that does not fit ends the
    /// pass and leaves the rest for a later round.
    /// </summary>
    internal async Task FilterFiles(IFileSystemHelper fileHelper)
    {
        var allFiles = await FileUtils.EnumerateFiles(_basePath, fileHelper, _stoppingToken);

        var allFilesFiltered = new List<FileDescription>();

        foreach (var file in allFiles)
        {
            // Only files that pass all three checks reach _allFiles, which the error service
            // receives later.
            if (_matcher.Match(file.Name).HasMatches && !IsFileInBackupFolder(Path.Combine(_basePath, file.Name)) && !IsFileExceedsMaxFileSize(file.Length))
            {
                allFilesFiltered.Add(file);
                _allFiles.Add(file.Name);
            }
        }

        foreach (var file in allFilesFiltered)
        {
            var filePath = Path.Combine(_basePath, file.Name);

            // A batched file that was written to again becomes too young and leaves the batch, to
            // be weighed again once it is old enough.
            if (_files.Keys.Contains(file.Name))
            {
                // Test for access here too.
                var fileOldEnough = await CanFileBeAdded(filePath, fileHelper);

                if (!fileOldEnough)
                {
                    //File exists but age from last modified time is to low.
                    _files.Remove(file.Name);
                }
            }
            else
            {
                try
                {
                    // Age is checked first, so young files cost no size read or hash.
                    var fileOldEnough = await CanFileBeAdded(filePath, fileHelper);

                    if (!fileOldEnough)
                    {
                        //We do not care, it should not be in send queue yet.
                        continue;
                    }

                    DuaFile duaFile = await CreateDuaFile(filePath, fileHelper);

                    // Collect error files, if larger than package limit.
                    if (duaFile.Size > this.Config.PackageLimit)
                    {
                        // Oversized files become FileToBig error files keyed by name and do not
                        // join a batch; they are checked again each round.
                        _logger.LogWarning($"The size of {file.Name} is {duaFile.Size}, " +
                            $"this exceeds the package size limit: {this.Config.PackageLimit}");

                        _errorFiles[file.Name] = new ErrorFileDto
                        {
                            Size = duaFile.Size,
                            ConfigComputedId = this.Config.Guid,
                            Error = true,
                            ErrorText = $"The size of {file.Name} is {duaFile.Size}, " +
                            $"this exceeds the package size limit: {this.Config.PackageLimit}",
                            ErrorCode = FileErrorCode.FileToBig,
                            ModTime = duaFile.ModificationTime,
                            Name = duaFile.Filename,
                            Path = duaFile.Path,
                        };
                        continue;
                    }

                    if (_files.Any())
                    {
                        // Example: PackageLimit 100 MB, a batch of 90 MB and a new 20 MB file: 110
                        // > 100, so the pass returns and later files wait. The first file of a
                        // batch skips this check, since the batch is empty.
                        if (_files.Values.Sum(x => x.Size) + duaFile.Size > this.Config.PackageLimit)
                        {
                            _logger.LogInformation($"Reached package limit {this.Config.PackageLimit}, " +
                                $"the remaining files will be uploaded next round.");
                            return;
                        }
                    }

                    // Example: with NumberOfFilesLimit 10 and 10 files batched, 11 > 10 ends the
                    // pass.
                    if (_files.Count() + 1 > this.Config.NumberOfFilesLimit)
                    {
                        _logger.LogInformation($"Reached number of files limit in package: {this.Config.NumberOfFilesLimit}, " +
                                $"the remaining files will be uploaded next round.");
                        return;
                    }

                    // The hash is read last, only for files that were accepted.
                    duaFile.Hash = await FileUtils.ReadHash(filePath, fileHelper, _stoppingToken);
                    _files[file.Name] = duaFile;
                }
                catch (Exception ex)
                {
                    // Read failures are logged and the file is skipped for this round only;
                    // nothing is added to _errorFiles.
                    _logger.LogWarning($"Could not read file {filePath}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// A zero minimum age accepts every file without reading its timestamp. Otherwise the age must
    /// exceed the minimum strictly: with 60 seconds, a file last written 60 seconds ago is still
    /// too young and one written 61 seconds ago passes.
    /// </summary>
    private async Task<bool> CanFileBeAdded(string filePath, IFileSystemHelper fileHelper)
    {
        if (this.Config.MinimumAgeInSeconds.TotalSeconds == 0)
        {
            return true;
        }

        var lastWriteTime = await fileHelper.GetLastWriteTimeUtc(filePath, _stoppingToken);

        return DateTime.UtcNow - lastWriteTime > this.Config.MinimumAgeInSeconds;
    }

    private bool IsFileExceedsMaxFileSize(long fileSize)
    {
        // No MaxFileSize means no limit; a file exactly at the limit passes.
        return this.Config.MaxFileSize is not null && fileSize > this.Config.MaxFileSize;
    }

    /// <summary>
    /// Checks whether the file lies within the backup folder, when backup is in use.
    /// </summary>
    private bool IsFileInBackupFolder(string filePath)
    {
        if (this.Config.UseBackup)
        {
            try
            {
                // Example: a local backup path C:\src\backup gets a trailing separator, so
                // C:\src\backup\x.txt is excluded while C:\src\backup2\x.txt is not; the
                // comparison ignores case.
                var backupFullPath = Path.GetFullPath(FileUtils.GetBackupBasePath(this.Config));

                if (this.Config.BackupLocation.Type == LocationType.Local) //This is not strictly neccessary, but will add one "\" for file paths check below.
                {
                    backupFullPath += Path.DirectorySeparatorChar;
                }

                var filePathFullPath = Path.GetFullPath(filePath);

                if (filePathFullPath.StartsWith(backupFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A failed check counts as not in the backup folder, so the file stays eligible.
                _logger.LogWarning("Failed to check if file is in backup folder " + filePath + ": " + ex.Message);
            }                       
        }

        return false;
    }

    // A move task in the database: its folder and its package Id.
    private record StoredPackage(string FolderPath, Guid? PackageGuid);

    /// <summary>
    /// ServerHasMetadata becomes the recovered package's FinishedUploadingMetadata.
    /// </summary>
    private record OrphanResolution(OrphanAction Action, Guid PackageId, bool ServerHasMetadata);

    private enum OrphanAction
    {
        // Send them, as PackageId.
        Send,
        // Delete the folder, the package is already delivered.
        CleanUpOnly,
        // Move the staged files to the cancelled folder, the server cancelled the package.
        Preserve,
        /// <summary>
        /// Leave the files where they are; set when the server could not be asked, and the sweep is
        /// retried sooner.
        /// </summary>
        LeaveStaged,
    }
}
