/*
 * Runs as a background loop that imports files dropped into a DataImport folder under the
 * directory from Program.GetContentRoot(). Each pass builds a scanner over an empty directory
 * state, so every file in the folder comes back as a Created diff. Each selected file is copied
 * into a temporary file, handed to the store service and then deleted from the folder. A
 * Samba2Exception from the scan and the end of each pass both wait one minute, and cancelling the
 * token ends the loop through those delays.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using LorriNo.FolderMonitor.Service;

using LanvoTec.IO.FileSystem;
using LanvoTec.IO.FileSystem.Local;
using LanvoTec.IO.FileSystem.Samba;

using LorriNo.Sync.Client.Common;
using LorriNo.DirectoryState.Common;

using LorriNo.DirectoryState.Common.Operations.Diff;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;


using Microsoft.Extensions.DependencyInjection;

namespace LorriNo.Sync.Client.Services.DataImport;

public class DataImportService : BackgroundService
{
    private readonly IScannerServiceFactory _scannerServiceFactory;
    private readonly IStoreService _storeService;
    private readonly ILogger<DataImportService> _logger;

    public DataImportService(IScannerServiceFactory scannerServiceFactory, IStoreService storeService,
        ILogger<DataImportService> logger)
    {
        this._logger = logger;
        this._storeService = storeService;
        this._scannerServiceFactory = scannerServiceFactory;
        // Default folder; the setter can change it, each new scanner reads it, but ExecuteAsync
        // creates the folder only once, at start, if it is missing.
        this.Path = System.IO.Path.Combine(Program.GetContentRoot(), "DataImport");
    }

    public string Path { get; set; }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        using var scope = this._logger.BeginScope(new Dictionary<string, object>
        {
            ["Service"] = nameof(DataImportService)
        });
        this._logger.LogInformation("Starting the data import service");
        if (Directory.Exists(this.Path) == false)
        {
            Directory.CreateDirectory(this.Path);
        }

        // Each pass builds a new scanner over an empty state, so every file present counts as Created
        // and files still in the folder are picked up again.
        while (cancellationToken.IsCancellationRequested == false)
        {
            IEnumerable<IStateDiff> diffs;
            using (IScannerService scannerService = this.CreateNewScannerAsync())
            {
                try
                {
                    diffs = await scannerService.ExecuteAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Samba2Exception)
                {
                    // A Samba2Exception from the scan drops this pass and the next one starts with
                    // a new scanner; this delay throws once the token is cancelled, which ends
                    // ExecuteAsync.
                    await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
                    continue;
                }

                var newFiles = diffs.Where(h => h.ChangeType == StateChange.Created && h.Path.IsFolder == false);
                foreach (var file in newFiles)
                {
                    // Only files whose parent path has no parent of its own are imported; other
                    // Created files are left where they are.
                    if (file.Path.Parent.Parent is null)
                    {
                        var tempFileName = System.IO.Path.GetTempFileName();
                        try
                        {
                            var fileName = System.IO.Path.Combine(this.Path, file.Path.FullPath);
                            // GetTempFileName has already created an empty file, so Truncate opens
                            // it instead of failing; the await using ends with the try block, so
                            // the stream is closed before the finally deletes the temp file.
                            await using FileStream? tempFile = File.Open(tempFileName, FileMode.Truncate, FileAccess.ReadWrite, FileShare.None);
                            await file.FileInfo.ReadFile(tempFile).ConfigureAwait(false);

                            // Rewind after the copy so StoreAsync reads the content from its first
                            // byte.
                            tempFile.Seek(0, SeekOrigin.Begin);
                            await this._storeService.StoreAsync(tempFile, cancellationToken);
                            this._logger.LogInformation("Imported file {FileName} into internal blob store.", file.FileInfo.FullPath);

                            // The source is deleted only after StoreAsync returns; if storing
                            // throws, the file stays and the next pass, which sees it as Created
                            // again, retries it.
                            File.Delete(fileName);
                        }
                        catch (Exception e)
                        {
                            this._logger.LogWarning("File {name} could not be stored. Ignoring. Error: {error}. Code: {code}", file.FileInfo.FullPath, e.Message, e.HResult);
                        }
                        finally
                        {
                            if (File.Exists(tempFileName))
                            {
                                File.Delete(tempFileName);
                            }
                        }
                    }
                }

                await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private IScannerService CreateNewScannerAsync()
    {
        // An empty baseline makes the scanner's diff list every present file as Created, not only
        // what changed since the previous pass.
        IDirectoryState currentState = new EditableDirectoryState();
        var scanner = this._scannerServiceFactory
            .SetDirectory(this.Path, currentState)
            .SetFileSystemHelperFactory(new DataImportFileSystemHelperFactory()).Build();

        return scanner;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    private class DataImportFileSystemHelperFactory : IFileSystemHelperFactory
    {
        public IFileSystemHelper Create()
        {
            return new FileSystemHelper();
        }
    }

 }
