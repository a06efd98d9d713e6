/*
 * Runs as a hosted background loop that keeps file listeners and a notification poller in step
 * with the current move configurations. Each cycle loads the configurations, publishes them to the
 * synchronization service, and splits them by IsSource. Source configurations each get one
 * FileChangeListener, which is started, restarted or stopped as its configuration appears, changes
 * or disappears. All destination configurations share one LiveLinkNotificationPoller, which is
 * rebuilt whenever that set changes. Staged packages whose configuration has no running listener
 * are then moved back. Per-configuration semaphores in _configLocks serialize restart, removal and
 * failure cleanup of the same listener entry.
 */
using LanvoTec.IO;
using LorriNo.Move.Client.Extensions;
using LorriNo.Move.Client.Helpers;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Infrastructure.Utils;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Services.BackgroundWorkerSynchronizationService;
using LorriNo.Move.Client.Services.Config;
using LorriNo.Move.Client.Services.Malware;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog.Context;
using System.Collections.Concurrent;

namespace LorriNo.Move.Client.Services
{
    public class MasterFileChangeListener : BackgroundService
    {
        /// <summary>
        /// Static, so it is shared by every instance of the class; one semaphore per configuration
        /// Guid, created lazily through GetOrAdd and dropped when that configuration's listener is
        /// removed.
        /// </summary>
        static readonly ConcurrentDictionary<Guid, SemaphoreSlim> _configLocks = new();
        /// <summary>
        /// Upper bound for waiting on a cancelled listener's WaitForValidState before it is
        /// replaced or removed anyway.
        /// </summary>
        static readonly TimeSpan ListenerStopTimeout = TimeSpan.FromSeconds(30);

        private readonly IServiceProvider _services;
        private readonly ConfigService _configService;
        private readonly ApplicationOptions _applicationOptions;
        private readonly LorriNo.Move.Client.FileSystem.FileSystemHelperFactory _fileSystemHelperFactory;
        private readonly ILogger<FileChangeListener> _logger;
        /// <summary>
        /// Time between reload cycles when the config service does not signal earlier; set to one
        /// minute in the constructor.
        /// </summary>
        private TimeSpan _timeToUpdateConfig;
        /// <summary>
        /// Keyed by configuration Guid; the token source's token is the one passed to the
        /// listener's constructor, so cancelling it is how the listener is told to stop.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, (FileChangeListener Listener, CancellationTokenSource Cts)> _activeFolderListeners;
        /// <summary>
        /// Poller is set to null when its task ends or no destination configurations remain, while
        /// Cts is kept in its cancelled state, so later checks read IsCancellationRequested on it.
        /// </summary>
        private (LiveLinkNotificationPoller? Poller, CancellationTokenSource? Cts) _liveLinkPoller;
        private readonly MalwareService _malwareService;
        private readonly IBackgroundWorkerSynchronizationService _backgroundWorkerSynchronizationService;
        private readonly LiveLinkNotificationCoordinator _liveLinkNotificationCoordinator;
        private readonly IMoveConfigsService _moveConfigsService;
        private readonly DbContextProxy<FileTransferContext> _contextProxy;

        public MasterFileChangeListener(
            IServiceProvider services,
            ConfigService configService,
            ApplicationOptions applicationOptions,
            LorriNo.Move.Client.FileSystem.FileSystemHelperFactory fileSystemHelperFactory,
            MalwareService malwareService,
            IBackgroundWorkerSynchronizationService backgroundWorkerSynchronizationService,
            LiveLinkNotificationCoordinator liveLinkNotificationCoordinator,
            IMoveConfigsService moveConfigsService,
            DbContextProxy<FileTransferContext> _contextProxy,
            ILogger<FileChangeListener> logger)
        {
            _malwareService = malwareService;
            _services = services;
            _configService = configService;
            _applicationOptions = applicationOptions;
            _fileSystemHelperFactory = fileSystemHelperFactory;
            _logger = logger;
            _timeToUpdateConfig = TimeSpan.FromMinutes(1);
            _activeFolderListeners = new ConcurrentDictionary<Guid, (FileChangeListener, CancellationTokenSource)>();
            _backgroundWorkerSynchronizationService = backgroundWorkerSynchronizationService;
            _liveLinkNotificationCoordinator = liveLinkNotificationCoordinator;
            _moveConfigsService = moveConfigsService;
            this._contextProxy = _contextProxy;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Yields at once so the host's start-up continues instead of waiting for the first
            // configuration load.
            await Task.Yield();

            // Set up before the first cycle, because MoveUnfinishedTasks calls MoveFolderHelper.
            MoveFolderHelper.Initialize(_services);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    _backgroundWorkerSynchronizationService.MoveConfigs = await _moveConfigsService.GetMoveConfigs();

                    // Source listeners are updated before MoveUnfinishedTasks because that method
                    // selects tasks by the keys of _activeFolderListeners as they stand after this
                    // call.
                    await AddNewSourceTasks(_backgroundWorkerSynchronizationService.MoveConfigs.Where(x => x.Value.IsSource).ToDictionary(kv => kv.Key, kv => kv.Value), stoppingToken);
                    await AddNewDestinationTask(_backgroundWorkerSynchronizationService.MoveConfigs.Where(x => !x.Value.IsSource).ToDictionary(kv => kv.Key, kv => kv.Value));
                    await MoveUnfinishedTasks(stoppingToken);
                }
                catch (ArgumentException e)
                {
                    // An ArgumentException is logged by message only; any other exception is
                    // logged with its stack trace. In both cases the loop goes on to the wait
                    // below.
                    _logger.LogWarning(e.Message);
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "Failed to update move configurations and listeners.");
                }

                // configUpdate completes when stoppingToken is cancelled; ctr is the registration
                // behind it and is disposed at the end of each cycle.
                var (configUpdate, ctr) = stoppingToken.WhenCancelled();

                using var cts = new CancellationTokenSource();
                // Wakes on whichever comes first: a new-configuration signal, the delay, or
                // shutdown.
                await Task.WhenAny(
                    _configService.GetNewTask(),
                    Task.Delay(_timeToUpdateConfig, cts.Token),
                    configUpdate);

                // Cancelling the unused delay and disposing the registration keeps timers and
                // callbacks from piling up over many cycles.
                cts.Cancel();
                ctr.Dispose();
            }

            // Shutdown only signals the listeners and the poller; it does not wait for them to
            // finish.
            foreach (var (_, (_, cts)) in _activeFolderListeners)
            {
                cts.Cancel();
            }

            _liveLinkPoller.Cts?.Cancel();
        }

        /// <summary>
        /// Returns staged files to their source folders for every stored move task whose
        /// configuration Guid has no entry in _activeFolderListeners, removes each task record, and
        /// deletes the empty working directories.
        /// </summary>
        private async Task MoveUnfinishedTasks(CancellationToken cancellationToken)
        {
            
            using var scope = _services.CreateScope();
            var fileDeliveryHandlerFactory = scope.ServiceProvider.GetRequiredService<FileDeliveryHandlerFactory>();
            // Snapshot of the keys taken before the query, so listeners added or removed later do
            // not change the selection.
            var currentConfigs = _activeFolderListeners.Keys.ToArray();
            var unfinishedTasks = await _contextProxy.ExecuteAsync(async (context) =>
            {
                // The share location and credentials are loaded for the file helper and the base
                // path, and the files for the move-back loop. Tasks are ordered by configuration
                // and then by package timestamp, so each configuration's oldest package is handled
                // first.
                return await context.MoveTasks
                    .Include(x => x.MoveConfig)
                    .ThenInclude(x => x.WindowsShareLocation)
                    .ThenInclude(x => x.Credentials)
                    .Include(x => x.Package)
                    .ThenInclude(x => x.Files)
                    .Where(x => !currentConfigs.Contains(x.MoveConfig.Guid))
                    .OrderBy(x =>  x.MoveConfig.Guid)
                    .ThenBy(x => x.Package.Timestamp)
                    .ToArrayAsync();
            });

            // Starts as every configuration that has an unfinished task; a configuration leaves
            // the set as soon as any one of its packages fails to move back.
            var clearedConfigIds = new HashSet<Guid>(unfinishedTasks.Select(x => x.MoveConfig.Guid));

            foreach (var moveTask in unfinishedTasks)
            {
                using var _ = LogContext.PushProperty("ConfigId", moveTask.MoveConfig.Guid.ToString());
                using var __ = LogContext.PushProperty("ConfigName", moveTask.MoveConfig.Name);
                _logger.LogInformation("Moving unfinished task back to source folder because the client has no configuration for it.");
                // A separate file helper is made for each task and is disposed asynchronously at
                // the end of the iteration.
                await using var fileHelper = _fileSystemHelperFactory.CreateFileHelper(moveTask.MoveConfig);

                var basePath = FileUtils.GetBasePath(moveTask.MoveConfig);

                try
                {
                    foreach (var file in moveTask.Package.Files)
                    {
                        _logger.LogInformation("Moving file {file} back to source folder", file.Filename);
                        await FileUtils.MoveDuaFileBack(file, moveTask.FolderPath, basePath, fileHelper, cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Could not move package {PackageId} back to its source folder, leaving its files staged for a returning configuration: {Message}",
                        moveTask.Package.Guid, ex.Message);
                    // Example: configuration A has packages P1 and P2, and P2 fails. A is dropped
                    // here, so its configuration directories are kept, while P1's task record and
                    // folders are still cleaned up.
                    clearedConfigIds.Remove(moveTask.MoveConfig.Guid);
                }
                finally
                {
                    // The task record is removed even after a failure, so later cycles do not try
                    // the same task again; any files that failed stay in place.
                    await _contextProxy.ExecuteAsync(context => context.RemoveMoveTask(moveTask));
                }

                var tmpPath = new System.IO.DirectoryInfo(moveTask.FolderPath);
                // The tmp folder is deleted only when it is empty. A failed delete is logged at
                // debug level and otherwise ignored.
                if (!MoveFolderHelper.HasTmpFolderContent(moveTask.MoveConfig.Guid, tmpPath))
                {
                    try
                    {
                        MoveFolderHelper.DeleteTmpFolder(moveTask.MoveConfig.Guid, tmpPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to delete the tmp folder {Path} of the cancelled package", tmpPath.FullName);
                    }
                }
                MoveFolderHelper.TryDeletePackagedDirectory(moveTask.MoveConfig.Guid, moveTask.Package.Guid);
            }

            foreach (var configId in clearedConfigIds)
            {
                // Runs only after all tasks are handled, and only for configurations whose
                // packages all moved back.
                MoveFolderHelper.TryDeleteConfigurationDirectories(configId);
            }
        }

        private async Task AddNewDestinationTask(Dictionary<Guid, MoveConfig> configs)
        {
            var poller = _liveLinkPoller.Poller;
            // Rebuilds when there is no poller, a poller key is missing from configs, a value
            // differs, or the counts differ. The indexer in the second check cannot miss, because
            // || reaches it only after the first check found every key. Example: poller {A,B} and
            // configs {A,B,C} pass the first two checks, but 2 ≠ 3 forces a rebuild.
            if (poller == null || poller.Configs.Any(entry => !configs.TryGetValue(entry.Key, out _)) || poller.Configs.Any(entry => !entry.Value.Equals(configs[entry.Key])) || poller.Configs.Count != configs.Count)
            {
                if (configs.Any())
                {
                    if (_liveLinkPoller.Cts != null && !_liveLinkPoller.Cts.IsCancellationRequested)
                    {
                        _liveLinkPoller.Cts.Cancel();
                    }

                    if (poller != null)
                    {
                        // Lets the cancelled poller reach its valid state before its replacement
                        // is created.
                        await poller.WaitForValidState;
                    }

                    _logger.LogInformation("Updating destination configs.");

                    var newLiveLinkPoller = new LiveLinkNotificationPoller(_services, configs, _liveLinkNotificationCoordinator, _logger);
                    var pollerCts = new CancellationTokenSource();
                    // The synchronization service is given the new poller's token source.
                    _backgroundWorkerSynchronizationService.CancellationTokenSource = pollerCts;
                    _liveLinkPoller = (newLiveLinkPoller, pollerCts);

                    // Fire-and-forget: the async delegate's task is discarded, so failures are
                    // handled only by the catch inside it.
                    var _ = Task.Factory.StartNew(async () =>
                    {
                        try
                        {
                            await newLiveLinkPoller.PollForLiveLinkNotifications(pollerCts.Token);
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, $"Exception checking for new files on server: {e.Message}");
                        }
                        finally
                        {
                            // Cancelling its own token source marks the poller as ended. Poller is
                            // cleared only if it is still the current one, so a newer replacement
                            // is never wiped. A null Poller makes the next cycle rebuild it.
                            pollerCts.Cancel();
                            if (ReferenceEquals(_liveLinkPoller.Poller, newLiveLinkPoller))
                            {
                                _liveLinkPoller.Poller = null;
                            }
                        }
                    }, TaskCreationOptions.LongRunning).ConfigureAwait(false);
                }
            }

            // Also reached when the block above ran with an empty configs set: any running poller
            // is stopped, awaited and cleared.
            if (!configs.Any() && _liveLinkPoller.Cts != null && !_liveLinkPoller.Cts.IsCancellationRequested)
            {
                _logger.LogInformation("No destination configurations available.");
                _liveLinkPoller.Cts.Cancel();
                if (_liveLinkPoller.Poller != null)
                {
                    await _liveLinkPoller.Poller.WaitForValidState;
                }

                _liveLinkPoller.Poller = null;
            }
        }

        /// <summary>
        /// Reconciles source listeners with configs in two passes: start or restart those present,
        /// then stop those no longer listed.
        /// </summary>
        private async Task AddNewSourceTasks(Dictionary<Guid, MoveConfig> configs, CancellationToken cancellationToken)
        {
            var newKeys = configs.Keys;

            foreach (var (configId, config) in configs)
            {
                // A new configuration gets a fresh token source. The listener is started first and
                // stored right after.
                if (!_activeFolderListeners.Keys.Any(x => x == configId))
                {
                    var cancellationTokenSource = new CancellationTokenSource();
                    var fileChangeListener = new FileChangeListener(_services, _logger, config, _applicationOptions.FileScannerInterval, _malwareService, _contextProxy, cancellationTokenSource.Token);

                    StartNewSourceTask(fileChangeListener, configId, cancellationToken);

                    _activeFolderListeners[configId] = (fileChangeListener, cancellationTokenSource);
                }
                else
                {
                    // The change check runs without the lock. The entry is looked up again under
                    // the lock because the failure handler in StartNewSourceTask may have removed
                    // it in the meantime.
                    _activeFolderListeners.TryGetValue(configId, out var currentFileListenerTuple);
                    if (!currentFileListenerTuple.Listener.Config.Equals(config))
                    {
                        var semaphore = _configLocks.GetOrAdd(configId, _ => new SemaphoreSlim(1, 1));
                        await semaphore.WaitAsync(cancellationToken);
                        try
                        {
                            if (!_activeFolderListeners.TryGetValue(configId, out var fileListenerTuple))
                            {
                                continue;
                            }

                            var (lis, t) = fileListenerTuple;
                            // The old listener is cancelled and given up to ListenerStopTimeout to
                            // settle. On timeout it is replaced anyway, but if the outer token
                            // caused the cancellation, the exception reaches ExecuteAsync.
                            await t.CancelAsync();
                            _logger.LogInformation($"Updating config for move task with id {configId}");

                            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                            timeoutCts.CancelAfter(ListenerStopTimeout);
                            try
                            {
                                await lis.WaitForValidState.WaitAsync(timeoutCts.Token);
                            }
                            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                            {
                                _logger.LogWarning("Listener for {ConfigId} did not stop within {Timeout}s, replacing anyway.", configId, ListenerStopTimeout.TotalSeconds);
                            }
                            var newCts = new CancellationTokenSource();
                            var newListener = new FileChangeListener(_services, _logger, config, _applicationOptions.FileScannerInterval, _malwareService, _contextProxy, newCts.Token);

                            StartNewSourceTask(newListener, configId, cancellationToken);
                            _activeFolderListeners[configId] = (newListener, newCts);
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    }
                }
            }

            // Ids are collected first and removed in a second loop.
            var canceledIds = new List<Guid>();
            foreach (var (configId, _) in _activeFolderListeners)
            {
                // newKeys holds only source configurations, so a listener stops when its
                // configuration is gone or has become a destination.
                if (newKeys.All(x => x != configId))
                {
                    canceledIds.Add(configId);
                }
            }

            foreach (var configId in canceledIds)
            {
                var semaphore = _configLocks.GetOrAdd(configId, _ => new SemaphoreSlim(1, 1));
                await semaphore.WaitAsync(cancellationToken);
                try
                {
                    _logger.LogInformation($"Cancelling move task with config id: {configId} since it is not a valid task anymore.");
                    if (!_activeFolderListeners.TryGetValue(configId, out var fileListenerTuple))
                    {
                        continue;
                    }

                    var (lis, c) = fileListenerTuple;

                    await c.CancelAsync();

                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    timeoutCts.CancelAfter(ListenerStopTimeout);
                    try
                    {
                        await lis.WaitForValidState.WaitAsync(timeoutCts.Token);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogWarning("Listener for {ConfigId} did not stop within {Timeout}s, removing anyway.", configId, ListenerStopTimeout.TotalSeconds);
                    }
                    _activeFolderListeners.TryRemove(configId, out _);
                    // The lock leaves the map, but this semaphore instance is still released in
                    // the finally block below.
                    _configLocks.TryRemove(configId, out _);
                }
                finally
                {
                    semaphore.Release();
                }
            }
        }

        /// <summary>
        /// Runs the listener's polling on a long-running task. Nothing is done when polling returns
        /// normally. After a failure, the entry is removed so the next cycle can start a fresh
        /// listener.
        /// </summary>
        private void StartNewSourceTask(FileChangeListener fileChangeListener, Guid configId, CancellationToken cancellationToken)
        {

            var _ = Task.Factory.StartNew(async () =>
            {
                // Pushed inside the task, so the configuration's id and name are attached to the
                // log entries written while it polls.
                using var _ = LogContext.PushProperty("ConfigId", fileChangeListener.Config.Guid.ToString());
                using var __ = LogContext.PushProperty("ConfigName", fileChangeListener.Config.Name);
                try
                {
                    await fileChangeListener.StartPollingAsync();
                }
                catch (Exception e)
                {
                    // Takes the configuration's lock and removes the entry only if it still holds
                    // this listener, so a replacement started in the meantime keeps running.
                    var semaphore = _configLocks.GetOrAdd(configId, _ => new SemaphoreSlim(1, 1));
                    await semaphore.WaitAsync(cancellationToken);
                    try
                    {
                        _logger.LogError(e, e.Message ?? "");

                        if (_activeFolderListeners.TryGetValue(configId, out var tuple) && ReferenceEquals(tuple.Listener, fileChangeListener))
                        {
                            await tuple.Cts.CancelAsync();
                            _activeFolderListeners.TryRemove(configId, out var _);
                        }
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }
            }, TaskCreationOptions.LongRunning).ConfigureAwait(false);

        }
    }
}
