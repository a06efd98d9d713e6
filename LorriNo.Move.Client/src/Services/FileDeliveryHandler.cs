/*
 * Uploads a move task's package by bundling its temp-folder files into one compressed temp file
 * and handing it to a subclass's PostAsync, retrying until the upload finishes, is refused or
 * cancelled, or malware scanning starts. TryPostUntilSuccess builds the bundle once, asks the
 * filter service whether uploading is allowed, and runs each post through the shared
 * SourceCoordinator. When the filter blocks, WaitForFilterChange parks the loop until
 * ParametersChanged fires, which TryUploadingAgain turns into cancelling the pause token held in a
 * field.
 */
using LorriNo.Move.Client.Helpers;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Infrastructure.Utils;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Services.Filter;
using LorriNo.Move.Client.Extensions;
using LorriNo.Move.MultiFile;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace LorriNo.Move.Client.Services;

public abstract class FileDeliveryHandler
{
    private readonly ILogger<FileDeliveryHandler> _logger;
    private readonly SourceCoordinator _sourceCoordinator;
    private readonly IFilterService _filterService;

    /// <summary>
    /// Set by WaitForFilterChange for one wait and cancelled by TryUploadingAgain; it is the state
    /// shared between the waiting loop and the event handler.
    /// </summary>
    private CancellationTokenSource? _pauseUploadingCancellationTokenSource;

    /// <summary>
    /// The returned status's Finished flag and FailureReason decide whether TryPostUntilSuccess
    /// returns, waits for the filter, sleeps or stops.
    /// </summary>
    public abstract Task<TransferStatus> PostAsync(Package package, string folderPath, TempFile multiFile, CancellationToken stoppingToken);

    public FileDeliveryHandler(
        ILogger<FileDeliveryHandler> logger,
        SourceCoordinator sourceCoordinator,
        IFilterService filterService)
    {
        _logger = logger;
        _sourceCoordinator = sourceCoordinator;
        _filterService = filterService;
    }

    /// <summary>
    /// Exceptions are turned into failure statuses instead of being thrown; the finally block
    /// disposes any bundle built and deletes the packaged directory unless malware scanning is
    /// pending.
    /// </summary>
    public async Task<TransferStatus> TryPostUntilSuccess(MoveTask task, CancellationToken stoppingToken)
    {
        var transferStatus = TransferStatus.TransferNotStarted();
        TempFile? multiFile = null;

        try
        {
            // The loop stops once PostAsync reports RequestError or stoppingToken is cancelled;
            // the last status seen is then returned after cleanup.
            while (transferStatus.FailureReason != Status.RequestError && !stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // ??= builds the bundle only on the first pass, so retries resend the same
                    // temp file instead of re-reading and re-compressing the source files.
                    multiFile ??= await CreateMultiFile(task.Package, task.MoveConfig, task.FolderPath, stoppingToken);

                    // Test if delivery possible
                    if (_filterService.CanUpload(task.MoveConfig, out var filterResult))
                    {
                        // The post runs inside the shared SourceCoordinator's four slots, so this
                        // await may first queue behind other packages.
                        transferStatus = await _sourceCoordinator.Enqueue(async () => await PostAsync(task.Package, task.FolderPath, multiFile, stoppingToken));

                        // Success is reported only while the token is live; a finish seen during
                        // shutdown falls through and the loop then ends.
                        if (transferStatus.Finished && !stoppingToken.IsCancellationRequested)
                        {
                            _logger.LogInformation("Package with id: {PackageId} with files: {FileList} uploaded successfully.", task.Package.Guid, string.Join(", ", task.Package.Files.Select(x => x.Filename)));
                            return transferStatus;
                        }

                        // On FilterChange the loop blocks until filter parameters change or
                        // shutdown, then posts the same bundle again.
                        if (transferStatus.FailureReason == Status.FilterChange && !stoppingToken.IsCancellationRequested)
                        {
                            _logger.LogInformation($"Halting uploading of package: {transferStatus.FailureDescription}");
                            await WaitForFilterChange(stoppingToken);
                        }
                        else if (transferStatus.FailureReason == Status.Cancelled || transferStatus.FailureReason == Status.UploadCancel || transferStatus.FailureReason == Status.Forbidden)
                        {
                            // These statuses are final and returned at once, but during shutdown
                            // they fall through so the loop ends on its own condition.
                            if (!stoppingToken.IsCancellationRequested)
                            {
                                return transferStatus;
                            }
                        }
                        else if (transferStatus.FailureReason == Status.ScanningForMalware)
                        {
                            // Breaking instead of returning keeps transferStatus as
                            // ScanningForMalware, which the finally block checks to leave the
                            // packaged directory in place.
                            _logger.LogInformation($"Package with id: {task.Package.Guid} is being scanned for malware.");
                            break;
                        }
                        else if (transferStatus.FailureReason != Status.RequestError && !stoppingToken.IsCancellationRequested)
                        {
                            // Every other failure except RequestError is retried after a fixed
                            // 10-second pause; shutdown during the pause throws and leaves the
                            // loop.
                            var sleepTime = TimeSpan.FromSeconds(10);
                            _logger.LogError($"Error: {transferStatus.FailureDescription} when posting package to the server. Sleeping {sleepTime.TotalSeconds} seconds before retrying.");
                            try
                            {
                                await Task.Delay(sleepTime, stoppingToken);
                            }
                            catch (TaskCanceledException)
                            {
                                break;
                            }
                        }
                    }

                    // Also reached after a post that did not return; when the filter result is not
                    // Ok, the loop waits for a parameter change before trying again.
                    if (!filterResult.Ok)
                    {
                        _logger.LogInformation("Cannot upload package right now: " + filterResult.ReasonDescription);
                        await WaitForFilterChange(stoppingToken);
                    }
                }
                catch (TaskCanceledException)
                {
                    _logger.LogInformation("FileDeliveryHandler task was cancelled.");
                    break;
                }
                catch (Exception e)
                {
                    _logger.LogError("Exception when moving package: {Error}", e.Message);
                    // Example: CreateMultiFile's ArgumentException for missing files becomes
                    // RequestError, DirectoryNotFoundException keeps its own status, and other
                    // exceptions are reported as NoConnection.
                    return e switch
                    {
                        ArgumentException argumentException => TransferStatus.TransferFailure(Status.RequestError, argumentException.Message),
                        DirectoryNotFoundException directoryNotFoundException => TransferStatus.TransferFailure(Status.DirectoryNotFound, directoryNotFoundException.Message),
                        not null => TransferStatus.TransferFailure(Status.NoConnection, e.Message),
                        _ => TransferStatus.TransferFailure(Status.Unknown, "")
                    };
                }

            }
        }
        finally
        {
            // Runs on every exit, including returns from inside the loop, so the bundle is
            // released before the status is handed back.
            multiFile?.Dispose();
            
            // When scanning for malware, we wait for the server to return resultpackage instead of packaged folder. 
            // Therefore we don't want to delete the packaged folder yet.
            if (transferStatus.FailureReason != Status.ScanningForMalware)
            {
                MoveFolderHelper.TryDeletePackagedDirectory(task.MoveConfig.Guid, task.Package.Guid);
            }
        }

        return transferStatus;
    }

    /// <summary>
    /// Opens the files found for the package, hashes them and gzips those with expected hashes into
    /// the packaged directory; if any expected hash is absent, it copies a packed file that still
    /// holds all of them, or throws ArgumentException when none does.
    /// </summary>
    private async Task<TempFile> CreateMultiFile(Package package, MoveConfig config, string tempPath, CancellationToken stoppingToken)
    {
        var files = new List<Stream>();
        
        try
        {
            IEnumerable<string> allFiles = MoveFolderHelper.IsSharedTmpFolder(config.Guid, new DirectoryInfo(tempPath)) 
                ? MoveFolderHelper.EnumerateLegacyTmpFolderContent(config.Guid)
                : FileUtils.DirSearch(tempPath);

            // Ordinal sorting fixes the order in which streams are opened, grouped and archived,
            // independent of enumeration order or culture.
            foreach (var file in allFiles.OrderBy(x => x, StringComparer.Ordinal))
            {
                files.Add(new FileStream(Path.Combine(tempPath, file), FileMode.Open, FileAccess.Read));
            }

            var filesDistinct = HashHelper.GroupByHash(files);
            files.ForEach(stream => stream.Seek(0, SeekOrigin.Begin));

            var expectedHashes = package.Files.Select(s => s.Hash);
            var actualHashes = filesDistinct.Keys;
            // Example: the package expects hashes A and B but the folder holds only A, so
            // missingHashes is {B} and the fallback runs; with no valid packed file the exception
            // reports 1 missing file.
            var missingHashes = expectedHashes.Except(actualHashes);
            if (missingHashes.Any())
            {
                // Something is wrong eith files in temp folder. See if a packaged file exist in packaged folder.
                var packagedFolder = MoveFolderHelper.GetPackagedDirectory(package.LorriNoId, package.Guid);

                FileInfo? packedFile = null;

                foreach (var f in packagedFolder.GetFiles().OrderByDescending(f => f.LastWriteTime))
                {
                    var validFile = await ValidatePackageTempFile(f, config, expectedHashes, stoppingToken);
                    if (validFile)
                    {
                        packedFile = f;
                    }
                }

                if (packedFile == null)
                {
                    throw new ArgumentException($"Missing files in temp folder. Number of files missing: {missingHashes.Count()}");
                }

                // The packed file is copied into a fresh TempFile and rewound, so the caller gets
                // a stream positioned at its start.
                await using var packedFileStream = packedFile.OpenRead();

                _logger.LogWarning("Missing files in temp folder, but found packed file for package.");

                var destTempFile = new TempFile(MoveFolderHelper.GetPackagedDirectory(package.LorriNoId, package.Guid).ToString());
                var destStream = destTempFile.GetTempFileStream();
                await packedFileStream.CopyToAsync(destStream, stoppingToken);
                destStream.Seek(0, SeekOrigin.Begin);

                return destTempFile;
            }
            else
            {
                // Preserve input order for grouped files in case of duplicates
                var filesToArchive = filesDistinct.Where(p => expectedHashes.Contains(p.Key)).Select(p => p.Value);

                // The await completes before the finally block disposes the source streams the
                // archive is read from.
                var packagedFile = await Gzip.CompressAsync(filesToArchive, MoveFolderHelper.GetPackagedDirectory(package.LorriNoId, package.Guid).ToString(), stoppingToken);

                return packagedFile;
            }
        }
        finally
        {
            files.ForEach(stream => stream.Dispose());
        }
    }

    /// <summary>
    /// Links a fresh pause token with stoppingToken and awaits the linked token's cancellation, so
    /// either a filter change or shutdown ends the wait.
    /// </summary>
    private async Task WaitForFilterChange(CancellationToken stoppingToken)
    {
        try
        {
            using (_pauseUploadingCancellationTokenSource = new CancellationTokenSource())
            using(var linkedcancelleationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_pauseUploadingCancellationTokenSource.Token, stoppingToken))
            {
                _filterService.ParametersChanged += TryUploadingAgain;

                // Wait until tasks cancelled
                var (cancelTask, ctr) = linkedcancelleationTokenSource.Token.WhenCancelled();
                await cancelTask;
                _filterService.ParametersChanged -= TryUploadingAgain;
                ctr.Dispose();
            }
        }
        finally
        {
            // Repeats the unsubscribe so the handler is detached even if the wait ends with an
            // exception.
            _filterService.ParametersChanged -= TryUploadingAgain;
        }

    }

    private void TryUploadingAgain(object sender, EventArgs e)
    {
        _logger.LogInformation("Checking if upload can start/continue.");
        // Cancelling the pause source cancels the linked token and releases WaitForFilterChange;
        // the loop then re-checks the filter.
        _pauseUploadingCancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Decompresses the packed file into the unpackaging directory, hashes the resulting temp files
    /// and returns true only when no expected hash is missing; any exception yields false.
    /// </summary>
    private async Task<bool> ValidatePackageTempFile(FileInfo packedFile, MoveConfig moveConfig, IEnumerable<string> expectedHashes, CancellationToken cancellationToken)
    {
        try
        {
            await using var packedFileStream = packedFile.OpenRead();
            var tmpFiles = (await MultiFileDecompressor.DecompressToTempFile(packedFileStream, MoveFolderHelper.GetUnpackagingDirectory(moveConfig).ToString(), cancellationToken)).ToList();

            tmpFiles.ToList().ForEach(x => x.GetTempFileStream().Position = 0);
            var filesDistinct = HashHelper.GroupByHash(tmpFiles.Select(x => x.GetTempFileStream()));

            var actualHashes = filesDistinct.Keys;

            var missingHashes = expectedHashes.Except(actualHashes);
            var missingHashesExist = missingHashes.Any();

            foreach (var (_, stream) in filesDistinct)
            {
                await stream.DisposeAsync();
            }

            MoveFolderHelper.TryDeleteUnpackagingDirectory(moveConfig);

            return !missingHashesExist;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Error when validating packed file for task {moveConfig.Guid}. Error: {ex.Message}");
            return false;
        }
    }
}
