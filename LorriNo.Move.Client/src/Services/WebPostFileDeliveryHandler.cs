/*
 * Delivers a package to the move server over HTTP. It uploads the package metadata once,
 * optionally checks file hashes against the server's known-malware list, and then uploads the
 * multi-file in chunks. PostAsync runs these steps inside a retry loop that fetches a token again
 * after the first authorization failure. Every other exception becomes a TransferStatus failure
 * instead of escaping. The FinishedUploadingMetadata flag is set both on the in-memory package and
 * in the local database, so a repeated pass skips the metadata upload. When the server recognises
 * a hash, the matching files are registered as infections and quarantined, and the upload never
 * starts.
 */
using AutoMapper;
using LorriNo.FileHash;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Services.Filter;
using LorriNo.Move.Client.Services.Malware;
using LorriNo.Move.Client.Services.MoveServer;
using LorriNo.Move.Client.Services.MoveServer.Dto;
using LorriNo.Move.Client.Services.MoveServer.Exceptions;
using LorriNo.Move.MultiFile;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Net;
using System.Text;
using LorriNo.Move.Client.Exceptions;

namespace LorriNo.Move.Client.Services;

/// <summary>
/// The base class receives the logger, source coordinator and filter service; this class keeps its
/// own references to the services it calls directly.
/// </summary>
public class WebPostFileDeliveryHandler : FileDeliveryHandler
{
    /// <summary>
    /// Typed on the base handler, so log entries from this class share the base handler's category.
    /// </summary>
    private readonly ILogger<FileDeliveryHandler> _logger;

    private readonly IMoveServerService _moveServerService;

    private readonly IMapper _mapper;

    /// <summary>
    /// Runs the EF Core bulk update that records the finished metadata upload in the local Packages
    /// table.
    /// </summary>
    private readonly DbContextProxy<FileTransferContext> _contextProxy;

    private readonly MoveConfig _moveConfig;

    private readonly IFileHashService _fileHashService;

    private readonly MalwareService _malwareService;
    /// <summary>
    /// Joins path segments, both for reading files from disk and for the package-relative paths
    /// sent to the server.
    /// </summary>
    private readonly PathService _pathService;

    public WebPostFileDeliveryHandler(ILogger<FileDeliveryHandler> logger, IFilterService filterService,
        IMoveServerService moveServerService, IMapper mapper, SourceCoordinator sourceCoordinator,
        DbContextProxy<FileTransferContext> contextProxy, MoveConfig moveConfig, IFileHashService fileHashService,
        MalwareService malwareService,
        PathService pathService)
        : base(logger, sourceCoordinator, filterService)
    {
        _logger = logger;
        _moveServerService = moveServerService;
        _mapper = mapper;
        _contextProxy = contextProxy;
        _moveConfig = moveConfig;
        _fileHashService = fileHashService;
        _malwareService = malwareService;
        _pathService = pathService;
    }

    /// <summary>
    /// Returns the chunked-upload status on success. It returns early for a forbidden metadata
    /// upload or detected malware, and returns a mapped failure status for any exception.
    /// </summary>
    public override async Task<TransferStatus> PostAsync(Package package, string folderPath, TempFile multiFile,
        CancellationToken stoppingToken)
    {
        try
        {
            // The counter has no bound; each pass ends in a return or an exception. An
            // authorization failure on pass 0 is caught, a token is fetched, and the loop runs
            // again. On pass 1 the exception filter no longer matches, so the outer catch maps it,
            // giving at most two passes.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    // On the second pass this is already true if the first pass got past the
                    // metadata step, so the metadata is not posted twice.
                    if (!package.FinishedUploadingMetadata)
                    {
                        _logger.LogInformation($"Uploading metadata with id {package.Guid} to move server");
                        var packageDto = _mapper.Map<PackageDto>(package);
                        // Size is the length of the whole temp multi-file stream, not a sum over
                        // the package's files.
                        packageDto.Size = (ulong) multiFile.GetTempFileStream().Length;
                        var response =
                            await _moveServerService.PostMetaInformation(packageDto, stoppingToken);
                        // Only Forbidden ends the transfer here, and the flag stays unset; any
                        // other returned status code continues to the next step.
                        if (response == HttpStatusCode.Forbidden)
                        {
                            _logger.LogWarning(
                                $"Server returned status forbidden, this means that the task is no longer valid");
                            return TransferStatus.TransferFailure(Status.Forbidden, "Task no longer valid.");
                        }

                        package.FinishedUploadingMetadata = true;
                        // ExecuteUpdateAsync writes straight to the database without loading or
                        // tracking the entity, and returns the number of affected rows.
                        var rowsUpdated = await _contextProxy.ExecuteAsync(context =>
                            context.Packages
                                .Where(x => x.Guid == package.Guid)
                                .ExecuteUpdateAsync(setters => setters
                                    .SetProperty(x => x.FinishedUploadingMetadata, true)));
                        // A missing row is only logged; delivery goes on with the in-memory flag
                        // already set.
                        if (rowsUpdated == 0)
                            _logger.LogWarning(
                                "Metadata for package {PackageId} was uploaded, but no Packages row was updated - the row is missing from the local database.",
                                package.Guid);
                    }


                    // HasFlag tests just the Malware bit, so other scanning options may be set
                    // alongside it.
                    if (_moveConfig.FileScanningOptions.HasFlag(FileScanningOptions.Malware))
                    {
                        // Check Malware Against Move Server
                        var filesWithHashes = new Dictionary<string, List<DuaFile>>();
                        // Groups files by hash so each distinct hash is sent to the server once;
                        // two identical files produce one key whose list holds both.
                        foreach (var file in package.Files)
                        {
                            var fullPath =
                                _pathService.ComposePath(folderPath, file.Path,
                                    file.Filename);
                            // Reads the file from disk under folderPath and renders its hash as
                            // lowercase hex, the string form used as the dictionary key.
                            var fileHash = HashToString(await _fileHashService.GetHash(new FileInfo(fullPath)));
                            if (filesWithHashes.ContainsKey(fileHash))
                            {
                                filesWithHashes[fileHash].Add(file);
                            }
                            else
                            {
                                filesWithHashes.Add(fileHash, [file]);
                            }
                        }

                        _logger.LogInformation("Checking malware hashes for package {PackageId}", package.Guid);
                        // The server answers only with matched hashes. Each returned
                        // FileSHA256Hash is later looked up in filesWithHashes, so it has to equal
                        // the hex string built here.
                        var malwareDtos =
                            (await _moveServerService.CheckMalwareFilesHashes(filesWithHashes.Keys, stoppingToken))
                            .ToList();
                        if (malwareDtos.Any())
                        {
                            // Lazy query, enumerated by RegisterPackageInfections. Each file
                            // sharing a matched hash becomes one entry, with a path relative to
                            // the package that leaves out folderPath.
                            var infectedFiles = malwareDtos.SelectMany(x =>
                            {
                                var filesWithSameHash = filesWithHashes[x.FileSHA256Hash];
                                return filesWithSameHash.Select(file => new InfectedFileInfoDto
                                {
                                    FileId = file.CloudFileId,
                                    Hash = file.Hash,
                                    Information = x.VirusName,
                                    FilePath = _pathService.ComposePath(file.Path, file.Filename)
                                });
                            });
                            var registeredInfections =
                                await _moveServerService.RegisterPackageInfections(package.Guid, infectedFiles,
                                    stoppingToken);

                            _logger.LogInformation(
                                "Detected files with known malware hashes for package {PackageId}. Detected hashes: {Hashes}",
                                package.Guid, string.Join(", ", malwareDtos.Select(x => x.FileSHA256Hash)));
                            // Each quarantined file is linked to its registered infection by
                            // comparing the same package-relative path composition used when
                            // registering.
                            await _malwareService.QuarantineFiles(package.Guid,
                                malwareDtos.SelectMany(malwareHashDto =>
                                {
                                    var filesWithSameHash = filesWithHashes[malwareHashDto.FileSHA256Hash];
                                    return filesWithSameHash.Select(fileWithHash =>
                                    {
                                        var fileRegisteredAsInfected = registeredInfections.FirstOrDefault(x =>
                                            x.FilePath == _pathService.ComposePath(fileWithHash.Path, fileWithHash.Filename));
                                        return new MalwareFileInformationDto
                                        {
                                            InfectedFileId = fileRegisteredAsInfected.InfectedFileId,
                                            PackageId = package.Guid,
                                            InfectionInfo = malwareHashDto.VirusName,
                                            File = new MalwareFileInformationDto.FileDto
                                            {
                                                FileName = fileWithHash.Filename,
                                                Path = fileWithHash.Path,
                                            }
                                        };
                                    });
                                }), true);
                            // Malware stops the delivery as Cancelled, and the multi-file is never
                            // uploaded.
                            return TransferStatus.TransferFailure(Status.Cancelled, "Malware detected");
                        }
                    }

                    _logger.LogInformation($"Uploading multifile with id {package.Guid} to move server");
                    // The chunked upload's status is PostAsync's own result on the success path.
                    return await _moveServerService.UploadPackageInChunks(package.Guid,
                        multiFile.GetTempFileStream(), _moveConfig, stoppingToken);
                }
                catch (MoveServerAuthorizationException) when (attempt == 0)
                {
                    // After this the loop starts over from the metadata check with attempt set to
                    // 1.
                    await _moveServerService.GetToken(true);
                }
            }
        }
        catch (TaskCanceledException e)
        {
            // Caught before the general handler; HttpClient timeouts also surface as
            // TaskCanceledException, and both those and stoppingToken cancellation map to
            // NoConnection.
            _logger.LogDebug("Cancellation requested");
            return TransferStatus.TransferFailure(Status.NoConnection, e.Message);
        }
        catch (Exception e)
        {
            // Malware scan failures are not logged as errors here but are still mapped below.
            if (e is not MalwareScanException)
            {
                _logger.LogError($"Package {package.Guid}: Exception: {e.Message}");
            }

            // The first matching arm wins, so order matters for related exception types. Anything
            // unlisted, such as a KeyNotFoundException from a hash lookup, falls to the default
            // arm and reports NoConnection.
            return e switch
            {
                HttpRequestException httpException => TransferStatus.TransferFailure(Status.ServerError,
                    httpException.Message),

                ArgumentException argException => TransferStatus.TransferFailure(Status.RequestError,
                    argException.Message),
                TimeoutException timeoutException => TransferStatus.TransferFailure(Status.NoConnection,
                    timeoutException.Message),
                MoveServerException moveServerException => TransferStatus.TransferFailure(Status.ServerError,
                    moveServerException.Message),
                MoveServerAuthorizationException moveServerAuthorizationException =>
                    TransferStatus.TransferFailure(Status.NoConnection, moveServerAuthorizationException.Message),
                MalwareScanException malwareScanException => TransferStatus.TransferFailure(
                    Status.ScanningForMalware, malwareScanException.Message),
                LorriNoMoveHttpException moveHttpException => TransferStatus.TransferFailure(
                    Status.NoConnection, moveHttpException.Message),
                null => TransferStatus.TransferFailure(Status.Unknown, ""),
                _ => TransferStatus.TransferFailure(Status.NoConnection, e.Message)
            };
        }
    }

    /// <summary>
    /// Writes each byte as two lowercase hex digits, so the string is twice the byte count: {0x0A,
    /// 0xFF} gives "0aff", and an empty array gives an empty string.
    /// </summary>
    private string HashToString(byte[] hash)
    {
        StringBuilder builder = new StringBuilder();
        for (int i = 0; i < hash.Length; i++)
        {
            builder.Append(hash[i].ToString("x2"));
        }

        return builder.ToString();
    }
}
