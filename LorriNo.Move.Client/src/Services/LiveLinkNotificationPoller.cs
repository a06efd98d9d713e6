/*
 * Downloads packages for move tasks. At start it retries unfinished packages stored in the
 * database and checks every configured task, then loops until cancellation. Each pass hands tasks
 * that the package service reports as having downloads to the coordinator queue, rechecks tasks
 * held back by filter or space failures once filter parameters change, and rechecks everything
 * hourly. When the package service is empty it waits for a new task, ten minutes, or cancellation.
 * _isWorking keeps a task from being dispatched twice while its download runs, _notCheckedTasks
 * holds tasks awaiting a recheck, and Finished completes when the loop exits.
 */
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Services.Filter;
using LorriNo.Move.Client.Services.Unpackaging;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Infrastructure.Policies;
using LorriNo.Move.Client.FileSystem;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.IO;
using LorriNo.Move.Client.Helpers;
using LorriNo.Move.Client.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Polly.Retry;
using Microsoft.EntityFrameworkCore;
using System.Threading.Channels;

namespace LorriNo.Move.Client.Services;

public class LiveLinkNotificationPoller
{
    /// <summary>
    /// Completed with true in the finally block of PollForLiveLinkNotifications, so awaiting
    /// WaitForValidState resumes once polling has stopped for any reason.
    /// </summary>
    public TaskCompletionSource<bool> Finished { get; private set; }
    private readonly AsyncRetryPolicy _retryPolicy;
    public Task WaitForValidState => Finished.Task;
    public Dictionary<Guid, MoveConfig> Configs { get; }
    public CancellationToken CancellationToken { get; }

    private readonly IServiceProvider _services;
    private readonly ILogger _logger;
    private readonly string _tempDownloadDirName;

    /// <summary>
    /// Used as a concurrent set of task ids whose downloads are in flight; the values are
    /// placeholders. Ids are added before dispatch and removed in the finally block of
    /// ProcessLiveLinkNotification.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, object> _isWorking = new ConcurrentDictionary<Guid, object>();

    /// <summary>
    /// Task ids whose last attempt failed with FilterChange or NotEnoughSpace. Add never checks for
    /// an existing id, so duplicates can occur. Reads take a Distinct snapshot, and removals
    /// replace the list under _notCheckedTasksLock.
    /// </summary>
    private List<Guid> _notCheckedTasks;
    private readonly object _notCheckedTasksLock = new object();
    /// <summary>
    /// Interval for the full recheck of every task in the polling loop.
    /// </summary>
    private readonly TimeSpan _timeToCheckForDownloads;
    /// <summary>
    /// Set by the ParametersChanged handler and cleared by the loop after it has retried the
    /// held-back tasks.
    /// </summary>
    private bool _parametersChanged;
    private TaskCompletionSource<bool> _parametersChangedTask;
    private readonly LiveLinkNotificationCoordinator _liveLinkNotificationCoordinator;

    public LiveLinkNotificationPoller(IServiceProvider serviceProvider, Dictionary<Guid, MoveConfig> configs, LiveLinkNotificationCoordinator liveLinkNotificationCoordinator, ILogger logger)
    {
        _retryPolicy = PolicyFactory.CreateRetryForeverRetryPolicy(logger);
        _services = serviceProvider;
        _logger = logger;
        Configs = configs;
        _notCheckedTasks = new List<Guid>();
        _timeToCheckForDownloads = TimeSpan.FromHours(1);
        Finished = new TaskCompletionSource<bool>();
        _liveLinkNotificationCoordinator = liveLinkNotificationCoordinator;
        _parametersChanged = false;
        // Name of the subfolder under the move folder that polling creates before it starts.
        _tempDownloadDirName = "tmp";
    }

    public async Task PollForLiveLinkNotifications(CancellationToken stoppingToken)
    {
        // This scope lives for the whole polling run, so the filter service and package service
        // resolved here serve every pass of the loop.
        using var scope = _services.CreateScope();
        var filterService = scope.ServiceProvider.GetRequiredService<IFilterService>();
        var packageService = scope.ServiceProvider.GetRequiredService<PackageService>();

        // CreateDirectory does nothing when the folder already exists, so restarting polling is
        // harmless.
        Directory.CreateDirectory(Path.Combine(MoveFolderHelper.GetMoveFolderDirectory().ToString(), _tempDownloadDirName));

        try
        {
            // Subscribed before the initial checks so that a parameter change during them still
            // sets the flag; unsubscribed in finally.
            filterService.ParametersChanged += ParametersChanged;
            await TryRedownloadingPackage(stoppingToken);
            // All configs are checked concurrently; tasks refused by the filter or short of space
            // end up in _notCheckedTasks for the parameter-change path.
            await Task.WhenAll(Configs.Values.Select(config => CheckTask(filterService, config, packageService, stoppingToken)));
            
            if (stoppingToken.IsCancellationRequested) return;

            _logger.LogInformation("Started listening for livelink notification for move tasks: {Tasks} with ids: {IdList}", string.Join(", ", Configs.Values.Select(x => x.Name)), string.Join(", ", Configs.Select(k => k.Key.ToString())));

            DateTime lastCheck = DateTime.UtcNow;
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Here, we check if the queue is not empty
                    if (!packageService.IsEmpty())
                    {
                        // Tasks already in _isWorking are excluded so that a task whose download
                        // is still running is not dispatched a second time.
                        var taskIds = packageService.GetTasksWithAvailableDownload().Except(_isWorking.Keys);
                        
                        foreach (var taskId in taskIds) _isWorking.TryAdd(taskId, new object());

                        // We could not simply use await here, because all the download process (while enqueued)
                        // won't be asynchronous - hence, we use Task.Run and execute it in a different thread.
                        _ = Task.Run(async () =>
                            {
                                // Fire-and-forget: the loop does not wait for the batch and goes
                                // on to the parameter and hourly checks.
                                await _liveLinkNotificationCoordinator.Enqueue(async () =>
                                {
                                    await Task.WhenAll(taskIds.Select(async taskId => await ProcessLiveLinkNotification(filterService, taskId, packageService, stoppingToken)));
                                });
                            }, 
                            stoppingToken
                        );
                    }

                    // Held-back tasks are retried only after the filter service raises
                    // ParametersChanged, since retrying without a change would hit the same filter
                    // result.
                    if (_parametersChanged)
                    {
                        List<Guid> checkedTasks = new List<Guid>();
                        List<Guid> notCheckedSnapshot;
                        // The snapshot is taken under the lock because ProcessLiveLinkNotification
                        // can add to the list from other threads while this loop iterates.
                        lock (_notCheckedTasksLock) notCheckedSnapshot = _notCheckedTasks.Distinct().ToList();
                        foreach (var notCheckedTask in notCheckedSnapshot)
                        {
                            _logger.LogInformation("Checking tasks that previously were halted or could not be checked.");
                            if (Configs.TryGetValue(notCheckedTask, out var config))
                            {
                                var tasks = packageService.GetTasksWithAvailableDownload();
                                // A held-back task is retried only if it currently has an
                                // available download; otherwise it stays in the list for a later
                                // change.
                                if (tasks.ToList().Contains(config.Guid))
                                {
                                    var status = await DownloadPackagesForConfig(filterService, config, stoppingToken);
                                    packageService.RemoveTasksWithAvailableDownload(config.Guid);
                                    // Only finished tasks leave the list; a task that fails again
                                    // remains held back.
                                    if (status.Finished) checkedTasks.Add(notCheckedTask);
                                }
                            }
                            else
                            {
                                _logger.LogError("Could not find the MoveConfig with id {Id}.", notCheckedTask);
                            }
                        }
                        // Except drops every occurrence of the checked ids and also yields
                        // distinct elements, so [A, A, B] except [A] becomes [B].
                        lock (_notCheckedTasksLock) _notCheckedTasks = _notCheckedTasks.Except(checkedTasks).ToList();
                        _parametersChanged = false;
                    }

                    // The full recheck runs on the first pass after more than an hour has passed
                    // since the last one, so the effective interval can be longer than an hour.
                    if (lastCheck < (DateTime.UtcNow - _timeToCheckForDownloads))
                    {
                        _logger.LogInformation("Checking every task for available downloads");
                        await TryRedownloadingPackage(stoppingToken);
                        await Task.WhenAll(Configs.Values.Select(async config => await CheckTask(filterService, config, packageService, stoppingToken)));
                        lastCheck = DateTime.UtcNow;
                    }

                }
                catch (TaskCanceledException)
                {
                    // Cancellation ends polling outright; the outer finally still unsubscribes and
                    // completes Finished.
                    _logger.LogInformation("LiveLinkNotificationPoller task was cancelled.");
                    return;
                }
                catch (Exception e) 
                {
                    // Any other error clears the package and task in-process markers so later
                    // passes can pick that work up again, and the loop continues.
                    packageService.CleanPackageInProcess();
                    packageService.CleanTaskInProcess();
                    _logger.LogError(e, "Exception when polling for live link notification: {Message}", e.Message);
                };

                if (stoppingToken.IsCancellationRequested) break;

                // The wait happens only when nothing is queued; otherwise the next pass starts
                // immediately.
                if (packageService.IsEmpty())
                {
                    _parametersChangedTask = new TaskCompletionSource<bool>();
                    var (cancelTask, ctr) = stoppingToken.WhenCancelled();
                    using var cts = new CancellationTokenSource();
                    // Wakes on whichever comes first: a new task from the package service, ten
                    // minutes elapsing, or stoppingToken being cancelled.
                    await Task.WhenAny(packageService.GetNewTask(), Task.Delay(TimeSpan.FromMinutes(10), cts.Token), cancelTask);
                    // Cancelling the delay releases its timer when another task won the race;
                    // disposing the registration detaches the cancellation callback.
                    cts.Cancel();
                    ctr.Dispose();
                }
            }
        }
        finally
        {
            filterService.ParametersChanged -= ParametersChanged;
            Finished.SetResult(true);
        }
    }

    /// <summary>
    /// The available-download mark is removed whatever the outcome. Only FilterChange and
    /// NotEnoughSpace failures are queued for a recheck; other failures are not.
    /// </summary>
    private async Task CheckTask(IFilterService filterService, MoveConfig config, PackageService packageService, CancellationToken stoppingToken)
    {
        var status = await DownloadPackagesForConfig(filterService, config, stoppingToken);
        packageService.RemoveTasksWithAvailableDownload(config.Guid);
        if (status.FailureReason == Status.FilterChange || status.FailureReason == Status.NotEnoughSpace)
        {
            lock (_notCheckedTasksLock) _notCheckedTasks.Add(config.Guid);
        }
    }

    /// <summary>
    /// Runs one dispatched task. On success it removes the task from the held-back list; on a
    /// filter or space failure it adds the task to that list.
    /// </summary>
    private async Task ProcessLiveLinkNotification(IFilterService filterService, Guid taskId, PackageService packageService, CancellationToken stoppingToken)
    {
        try
        {
            _logger.LogInformation($"Got live link notification with message {taskId}");
            if (Configs.TryGetValue(taskId, out var config))
            {
                var status = await DownloadPackagesForConfig(filterService, config, stoppingToken);
                packageService.RemoveTasksWithAvailableDownload(taskId);
                if (!status.Finished)
                {
                    if (status.FailureReason == Status.FilterChange || status.FailureReason == Status.NotEnoughSpace)
                    {
                        lock (_notCheckedTasksLock) _notCheckedTasks.Add(config.Guid);
                    }
                }
                else
                {
                    // Removes every occurrence of taskId; because Except yields distinct elements,
                    // duplicates of other ids are collapsed as well.
                    lock (_notCheckedTasksLock) _notCheckedTasks = _notCheckedTasks.Except(_notCheckedTasks.Where(x => x == taskId)).ToList();
                }
            }
            else
            {
                _logger.LogError($"Could not find the MoveConfig with id {taskId}.");
            }
        }
        finally
        {
            // Released even when the download throws, so the task can be dispatched again on a
            // later pass.
            _isWorking.TryRemove(taskId, out _);
        }
    }

    /// <summary>
    /// Checks the filter first. If the filter refuses, the method returns a FilterChange failure
    /// without contacting the receiver; otherwise it returns the receiver's status unchanged.
    /// </summary>
    private async Task<TransferStatus> DownloadPackagesForConfig(IFilterService filterService, MoveConfig config, CancellationToken stoppingToken)
    {
        using var scope = _services.CreateScope();
        var receiverHandlerFactory = scope.ServiceProvider.GetRequiredService<FileReceiverHandlerFactory>();
        if (filterService.CanDownload(config, out var result))
        {
            FileReceiverHandler fileReceiverHandler = receiverHandlerFactory.CreateFileReceiverHandler(config);
            var status = await fileReceiverHandler.GetPackages(config.Guid, stoppingToken);
            return status;
        }
        else
        {
            _logger.LogInformation($"Could not download packages for {config.Name} with id {config.Guid}: {result.ReasonDescription}");
            return TransferStatus.TransferFailure(Status.FilterChange, result.ReasonDescription);
        }
    }

    /// <summary>
    /// May run on whatever thread raises the event; it only sets the flag and completes the current
    /// wait source, if one exists.
    /// </summary>
    private void ParametersChanged(object sender, EventArgs e)
    {
        _parametersChanged = true;
        _parametersChangedTask?.TrySetResult(true);
    }

    /// <summary>
    /// Loads packages not yet finished downloading, claims those that no other operation already
    /// holds, downloads each again, deletes those that fail with ArgumentException, then releases
    /// its claims. Errors are logged and never rethrown to the polling loop.
    /// </summary>
    public async Task TryRedownloadingPackage(CancellationToken stoppingToken)
    {
        try
        {
            using var scope = _services.CreateScope();
            // Resolved from the root provider rather than from the scope created above.
            var packageService = _services.GetRequiredService<PackageService>();
            var receiverHandlerFactory = scope.ServiceProvider.GetRequiredService<FileReceiverHandlerFactory>();
            var fileSystemHelperFactory = scope.ServiceProvider.GetRequiredService<FileSystemHelperFactory>();
            var contextProxy = scope.ServiceProvider.GetRequiredService<DbContextProxy<FileTransferContext>>();
            var packages = await contextProxy.ExecuteAsync(async context =>
                await context.Packages
                .Include(x => x.Acknowledged)
                .Include(x => x.Files)
                .Where(x => x.FinishedDownloading == false)
                .ToArrayAsync(stoppingToken));

            List<Package> packagesToBeRemoved = new List<Package>();
            List<Guid> packagesAlreadyInProcessForOngoingGetPackagesTask = new List<Guid>();

            var packagesCurrentlyInProcess = packageService.GetPackageInProcess();

            // With nothing in process, every loaded package is claimed. Otherwise, packages
            // already held by an ongoing GetPackages call are skipped and only the rest are
            // claimed.
            if (!packagesCurrentlyInProcess.Any())
            {
                foreach (var package in packages)
                {
                    packageService.PackageInProcess(package.Guid);
                }
            }
            else
            {
                packagesAlreadyInProcessForOngoingGetPackagesTask = packages.Where(package => packageService.IsPackageInProcess(package.Guid)).Select(package => package.Guid).Distinct().ToList();

                // Skipped packages are dropped from this array, so the release loop at the end
                // never clears claims that belong to the other operation.
                packages = packages.Where(package => !packagesAlreadyInProcessForOngoingGetPackagesTask.Contains(package.Guid)).ToArray();

                foreach (var package in packages)
                {
                    packageService.PackageInProcess(package.Guid);
                }
            }

            foreach (var package in packages)
            {
                // Stopping leaves the remaining packages untouched, but removals found so far are
                // still saved and all claims are still released.
                if (stoppingToken.IsCancellationRequested) break;

                _logger.LogInformation($"Trying to redownload package with id {package.Guid}.");

                try
                {
                    if (Configs.TryGetValue(package.LorriNoId, out var config))
                    {
                        var fileReceiverHandler = receiverHandlerFactory.CreateFileReceiverHandler(config);
                        await using var fileHelper = fileSystemHelperFactory.CreateFileHelper(config);
                        var (_, status) = await fileReceiverHandler.DownloadPackage(package.LorriNoId, fileHelper, package, stoppingToken);
                        // An ArgumentException status marks the package for deletion; any other
                        // failure leaves it unfinished for the next redownload attempt.
                        if (status.FailureReason == Status.ArgumentException)
                        {
                            packagesToBeRemoved.Add(package);
                        }
                    }
                    else
                    {
                        _logger.LogError($"Could not find the config with id: {package.LorriNoId} for the package with id {package.Guid}");
                    }
                }
                catch (Exception e)
                {
                    // A failure on one package is logged and the loop continues with the next.
                    _logger.LogError(e, $"Got exception: {e.Message} when trying to redownload package with id: {package.Guid}");
                }
            }

            // All marked packages are deleted in a single SaveChanges call after the loop.
            await contextProxy.ExecuteAsync(context => {
                    context.Packages.RemoveRange(packagesToBeRemoved);
                    return context.SaveChangesAsync();
                }
            );

            // Releases only the packages this call claimed.
            foreach (var package in packages)
            {
                packageService.RemovePackageInProcess(package.Guid);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Got exception {e.Message} when trying to redownload package.");
        }
    }
}
