/*
 * Fetches a configuration's package list from the move server, reserves those packages against
 * overlapping fetches, and downloads every package not yet finished through a download step that
 * subclasses supply. GetPackages drives the flow: it gets metadata through the destination
 * coordinator and retry policy, marks packages in process under a per-config semaphore, then calls
 * DownloadPackage for each one. DownloadPackage stores or reloads the package row, applies the
 * filter check unless the server reports the package as cancelling, runs
 * DownloadPackageToTempFolder and persists FinishedDownloading. The temp-file helpers all build
 * one path: move folder, "tmp" subfolder, package Guid.
 */
using AutoMapper;
using LorriNo.Move.Client.FileSystem;
using LorriNo.Move.Client.Helpers;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Infrastructure.Policies;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Services.ErrorService;
using LorriNo.Move.Client.Services.MoveServer.Dto;
using LanvoTec.IO.FileSystem;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Polly;
using Serilog.Context;
using System.Collections.Concurrent;
using LorriNo.Move.Client.Services.Filter;

namespace LorriNo.Move.Client.Services.Unpackaging;

/// <summary>
/// Subclasses implement only DownloadPackageToTempFolder; the metadata, reservation and persistence
/// steps around it live here.
/// </summary>
public abstract class FileReceiverHandler
{
    protected readonly IAsyncPolicy _retryPolicy;
    protected readonly IMoveServerService _moveServerService;
    private readonly IFilterService _filterService;
    private readonly DbContextProxy<FileTransferContext> _contextProxy;
    private readonly ILogger<FileReceiverHandler> _logger;
    private readonly IMapper _mapper;
    private readonly MoveConfig _moveConfig;
    private readonly FileSystemHelperFactory _fileSystemHelperFactory;
    private readonly DestinationCoordinator _destinationCoordinator;
    private readonly IErrorService _errorService;
    private readonly string _tempDownloadDirName;
    private readonly int _maxParallelFileDownloads;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Static, so it is shared by every handler instance: one single-slot semaphore per config
    /// Guid. This class only adds entries to it, never removes them.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> _configLocks = new();
    public FileReceiverHandler(
        IMoveServerService moveServerService,
        DbContextProxy<FileTransferContext> contextProxy,
        ILogger<FileReceiverHandler> logger,
        IMapper mapper,
        IFilterService filterService,
        MoveConfig moveConfig,
        FileSystemHelperFactory fileSystemHelperFactory,
        DestinationCoordinator destinationCoordinator,
        IServiceProvider services,
        IErrorService errorService
    )
    {
        // Wraps both server calls (metadata and package download); those calls receive
        // stoppingToken, not the policy's own token.
        _retryPolicy = PolicyFactory.CreateRetryForeverRetryPolicy(logger);
        _moveServerService = moveServerService;
        _filterService = filterService;
        _contextProxy = contextProxy;
        _logger = logger;
        _mapper = mapper;
        _moveConfig = moveConfig;
        _fileSystemHelperFactory = fileSystemHelperFactory;
        _destinationCoordinator = destinationCoordinator;
        _errorService = errorService;
        _services = services;
        // Subfolder under the move folder where every temp file of a package is kept, named by the
        // package Guid.
        _tempDownloadDirName = "tmp";
        // Passed as MaxDegreeOfParallelism, so the packages of one GetPackages call download one
        // after another.
        _maxParallelFileDownloads = 1;
    }
    /// <summary>
    /// Returns the first unfinished non-ArgumentException status found among the results, or
    /// success when every download finished or was dropped.
    /// </summary>
    public async Task<TransferStatus> GetPackages(Guid configId, CancellationToken stoppingToken)
    {
        using (LogContext.PushProperty("ConfigId", _moveConfig.Guid.ToString()))
        using (LogContext.PushProperty("ConfigName", _moveConfig.Name))
        {
            var packageService = _services.GetRequiredService<PackageService>();
            var fileHelper = _fileSystemHelperFactory.CreateFileHelper(_moveConfig);
            try
            {
                var packageDtos = await _destinationCoordinator.Enqueue(() =>
                    _retryPolicy.ExecuteAsync(async ct =>
                    {
                        return await _moveServerService.GetMetaInformation(configId.ToString(), stoppingToken);
                    }, stoppingToken));
                var packages = _mapper.Map<List<Package>>(packageDtos);

                // if part of ongoing GetPackages task we need to add all packages in process since last
                // GetPackages time to not download them simultaneously
                List<Guid> packagesAlreadyInProcessForOngoingGetPackagesTask = [];

                // Calls for the same configId share this semaphore, so the in-process check and
                // marking below run for one caller at a time.
                var semaphore = _configLocks.GetOrAdd(configId, _ => new SemaphoreSlim(1, 1));

                await semaphore.WaitAsync(stoppingToken);
                try
                {
                    var packagesInProcess = packageService.GetPackageInProcess();
                    // new GetPackages task so lock packages
                    if (!packagesInProcess.Any())
                    {
                        // Nothing is in process, so this call takes ownership of every fetched
                        // package.
                        foreach (var package in packages)
                        {
                            packageService.PackageInProcess(package.Guid);
                        }
                    }
                    else
                    {
                        // Example: fetched A, B, C while A is still marked by an ongoing call; A
                        // goes into this list, and only B and C are marked and downloaded here.
                        packagesAlreadyInProcessForOngoingGetPackagesTask = packages
                            .Where(package => packageService.IsPackageInProcess(package.Guid))
                            .Select(package => package.Guid)
                            .Distinct()
                            .ToList();

                        packages = packages
                            .Where(package =>
                                !packagesAlreadyInProcessForOngoingGetPackagesTask.Contains(package.Guid))
                            .ToList();

                        foreach (var package in packages)
                        {
                            packageService.PackageInProcess(package.Guid);
                        }
                    }
                }
                finally
                {
                    // Released in finally so an exception while marking cannot block later calls
                    // for this config.
                    semaphore.Release();
                }

                _logger.LogInformation("Got {Count} packages with ids: {IdList}", packages.Count(), string.Join(", ", packages.Select(x => x.Guid)));
                // Rows already marked FinishedDownloading; they are subtracted from the fetched
                // list so they are not downloaded again.
                var packagesFinishedDownloading = await _contextProxy.ExecuteAsync(context => context.Packages
                .Include(x => x.Acknowledged)
                .Include(x => x.Files)
                .Where(x => x.FinishedDownloading)
                .ToArrayAsync());

                // Except uses Package's default equality comparer to match the mapped objects
                // against the rows loaded from the database.
                var packagesToDownload = packages.Except(packagesFinishedDownloading);
                _logger.LogInformation("Downloading {Count} packages with ids: {IdList}", packagesToDownload.Count(), string.Join(", ", packagesToDownload.Select(x => x.Guid)));

                // Thread-safe bag because the loop body may run on several threads; its
                // enumeration order is not defined.
                var processedPackages = new ConcurrentBag<(Package? package, TransferStatus)>();
                try
                {

                    await Parallel.ForEachAsync(packagesToDownload,
                        new ParallelOptions { MaxDegreeOfParallelism = _maxParallelFileDownloads }, async (package, ct) =>
                        {
                            var status = await DownloadPackage(configId, fileHelper, package, ct);
                            processedPackages.Add(status);
                        });

                    bool anyFailedPackages = false;
                    TransferStatus transferStatusFailed = new TransferStatus();
                    foreach (var (package, status) in processedPackages)
                    {
                        // An ArgumentException failure deletes the stored package row and counts
                        // as neither success nor failure.
                        if (!status.Finished && status.FailureReason == Status.ArgumentException &&
                            package != null)

                        {
                            await _contextProxy.ExecuteAsync(context =>
                            {
                                context.Packages.Remove(package);
                                return context.SaveChangesAsync();
                            });

                            continue;
                        }
                        else if (!status.Finished && !anyFailedPackages)
                        {
                            anyFailedPackages = true;
                            transferStatusFailed = status;
                        }
                    }

                    if (anyFailedPackages)
                    {
                        return transferStatusFailed;
                    }

                    return TransferStatus.TransferSuccess();
                }
                finally
				{
                    // Unmarks only packages this call marked, because packages owned by another
                    // ongoing call were removed from the list earlier.
                    foreach (var package in packages)
                    {
                        packageService.RemovePackageInProcess(package.Guid);
                    }
                }
            }
            finally
            {
                // The one helper was shared by all downloads of this call, so it is disposed only
                // after the loop and the status handling finish.
                if (fileHelper != null)
                    await fileHelper.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Returns the package as used (the database copy when the row already existed) together with
    /// its status, which lets GetPackages delete that row on an ArgumentException.
    /// </summary>
    public async Task<(Package? package, TransferStatus)> DownloadPackage(Guid configId, IFileSystemHelper fileHelper, Package package, CancellationToken stoppingToken)
    {
        _logger.LogTrace($"Saving metadata for package with id {package.Guid}");
        var exists = await _contextProxy.ExecuteAsync(async context =>
        {
            var exists = await context.Packages.AnyAsync(x => x.Guid == package.Guid);

            return exists;
        });

        // A new package is inserted so its metadata exists before any download starts.
        if (!exists)
        {
            await _contextProxy.ExecuteAsync(context =>
            {
                context.Packages.Add(package);

                return context.SaveChangesAsync();
            });
        }
        else
        {
            // For an existing row, the stored entity with Acknowledged, Files and ErrorFiles
            // replaces the mapped one, so the filter and later updates work on database state.
            // AsSplitQuery loads the collections in separate queries.
            var packageFromDb = await _contextProxy.ExecuteAsync(context =>
            {
                return context.Packages
                .Include(x => x.Acknowledged)
                .Include(x => x.Files)
                .Include(x => x.ErrorFiles)
                .AsSplitQuery().Where(x => x.Guid == package.Guid).FirstOrDefaultAsync();
            });

            package = packageFromDb;
        }
        _logger.LogTrace($"Metadata saved for package with id {package.Guid}");


        // The failure branch below reports a disk-space problem, and filterResult.FailureReason is
        // logged with it.
        if (!_filterService.CanStartDownload(_moveConfig, package, out var filterResult))
        {
            PackageStateDto? packageState = null;
            try
            {
                // A failed state lookup is only logged; packageState stays null and the download
                // is refused as if the package were not cancelling.
                packageState = await _moveServerService.GetPackageState(package.Guid, stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to get package state for {PackageId}: {Error}", package.Guid, ex.Message);
            }

            // A cancelling package goes ahead even though the filter refused it.
            if (packageState?.InstallationStatus == PackageTransmissionStatus.Cancelling)
            {
                _logger.LogInformation("Package {PackageId} is cancelling, proceeding despite insufficient disk space", package.Guid);
            }
            else
            {
                _logger.LogWarning($"Could not download package with id {package.Guid}, reason: {filterResult.FailureReason}");

                var failureDescription = $"Not enough available space.";
                // Records a NotEnoughDiskSpace task error for the config before returning the
                // failure.
                await _errorService.SaveTaskError(configId, TaskErrorCode.NotEnoughDiskSpace, failureDescription, false, stoppingToken);

                return (package, TransferStatus.TransferFailure(Status.NotEnoughSpace, failureDescription));
            }
        }

        using (LogContext.PushProperty("PackageId", package.Guid.ToString()))
        using (LogContext.PushProperty("PackageFiles", string.Join(",", package.Files.Take(5).Select(x => x.Filename)) + ", ..."))
        using (LogContext.PushProperty("FileCount", package.Files.Count()))
        {
            _logger.LogInformation($"Trying to download package with id {package.Guid} from move server.");
            TransferStatus transferStatus;
            try
            {
                // The temp-folder download runs through the destination coordinator and the retry
                // policy, just as the metadata fetch does.
                transferStatus = await _destinationCoordinator.Enqueue(() =>
                    _retryPolicy.ExecuteAsync(async ct =>
                    {
                        var transferStatus = await DownloadPackageToTempFolder(package.Guid, stoppingToken);
                        return transferStatus;
                    }, stoppingToken));
            }
            catch (ArgumentException ex)
            {
                _logger.LogError(ex.Message ?? "");

                return (package, TransferStatus.TransferFailure(Status.ArgumentException, ex.Message));
            }

            // Persisting FinishedDownloading lets later GetPackages calls skip this package
            // through the finished-rows query.
            if (transferStatus.Finished)
            {
                _logger.LogInformation("Successfully downloaded package.");

                package.FinishedDownloading = true;
                await _contextProxy.ExecuteAsync(context =>
                {
                    context.Packages.Update(package);
                    return context.SaveChangesAsync();
                });
            }
            else
            {
                // On an unfinished status the flag is not set, so a later GetPackages call tries
                // the package again.
                _logger.LogInformation($"Halting downloading of package, reason: {transferStatus.FailureReason}");
                return (package, transferStatus);
            }
        }

        return (package, TransferStatus.TransferSuccess());
    }
    /// <summary>
    /// Status.Finished set to true means the package was fully downloaded; any other status is
    /// returned to GetPackages as a failure.
    /// </summary>
    public abstract Task<TransferStatus> DownloadPackageToTempFolder(Guid packageGuid, CancellationToken stoppingToken);

    /// <summary>
    /// FileMode.OpenOrCreate keeps any existing content and starts at position zero, or creates an
    /// empty file if none exists.
    /// </summary>
    protected FileStream GetTempFileStream(Guid packageGuid)
    {
        return new FileStream(Path.Combine(MoveFolderHelper.GetMoveFolderDirectory().ToString(), _tempDownloadDirName,
            packageGuid.ToString()), FileMode.OpenOrCreate);
    }

    /// <summary>
    /// Checks for the same path that GetTempFileStream, CreateEmptyTempFile and DeleteTempFile use.
    /// </summary>
    protected bool CheckIfTempFileExists(Guid packageGuid)
    {
        return File.Exists(Path.Combine(MoveFolderHelper.GetMoveFolderDirectory().ToString(), _tempDownloadDirName,
            packageGuid.ToString()));
    }

    /// <summary>
    /// File.Create truncates an existing temp file to zero length, unlike GetTempFileStream.
    /// </summary>
    protected FileStream CreateEmptyTempFile(Guid packageGuid)
    {
        _logger.LogDebug($"Creating temp file for package {packageGuid}.");
        return File.Create(Path.Combine(MoveFolderHelper.GetMoveFolderDirectory().ToString(), _tempDownloadDirName,
            packageGuid.ToString()));
    }

    /// <summary>
    /// File.Delete raises no error when the file itself is absent.
    /// </summary>
    protected void DeleteTempFile(Guid packageGuid)
    {
        _logger.LogDebug($"Deleting temp file for package {packageGuid}.");
        File.Delete(Path.Combine(MoveFolderHelper.GetMoveFolderDirectory().ToString(), _tempDownloadDirName,
            packageGuid.ToString()));
    }
}
