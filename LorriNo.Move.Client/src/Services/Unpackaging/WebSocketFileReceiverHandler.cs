/*
 * Downloads one package from the move server into a temp file, resuming after whatever bytes an
 * earlier attempt left there. Chunks are appended through a local writer callback. A second
 * callback gives the server service an MD5 of the whole file. An authorization failure triggers
 * one token refresh and a retry. A cancelled transfer, or a hash or offset failure, deletes the
 * temp file so the next attempt starts from zero.
 */
using LorriNo.Move.Client.FileSystem;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Services.CancelTransmissionService;
using LorriNo.Move.Client.Services.ErrorService;
using LorriNo.Move.Client.Services.Filter;
using LorriNo.Move.Client.Services.MoveServer.Exceptions;

using Microsoft.Extensions.Logging;

using System.Security.Cryptography;

namespace LorriNo.Move.Client.Services.Unpackaging;

public class WebSocketFileReceiverHandler : FileReceiverHandler
{
    private readonly MoveConfig _moveConfig;
    private readonly ICancelTransmissionService _cancelTransmissionService;

    public WebSocketFileReceiverHandler(
        IMoveServerService moveServerService,
        DbContextProxy<FileTransferContext> contextProxy,
        ILogger<FileReceiverHandler> logger,
        AutoMapper.IMapper mapper,
        IFilterService filterService,
        MoveConfig moveConfig,
        FileSystemHelperFactory fileSystemHelperFactory,
        IErrorService errorService,
        DestinationCoordinator destinationCoordinator,
        ICancelTransmissionService cancelTransmissionService,
        System.IServiceProvider servicee) :
        base(moveServerService, contextProxy, logger, mapper, filterService, moveConfig, fileSystemHelperFactory, destinationCoordinator, servicee, errorService)
    {
        _moveConfig = moveConfig;
        _cancelTransmissionService = cancelTransmissionService;
    }

    public override async Task<TransferStatus> DownloadPackageToTempFolder(Guid packageGuid, CancellationToken stoppingToken)
    {
        try
        {
            var fileStream = CheckIfTempFileExists(packageGuid) ? GetTempFileStream(packageGuid) : CreateEmptyTempFile(packageGuid);

            TransferStatus result;

            try
            {
                // New chunks append after the existing bytes, and the current length is passed as
                // the resume offset.
                fileStream.Position = fileStream.Length;

                async Task WriteToDisk(byte[] byteArray)
                {
                    await fileStream.WriteAsync(byteArray);
                }

                byte[] ComputeHash()
                {
                    // Reading the file to hash it leaves the position at the end, so later writes
                    // still append.
                    fileStream.Seek(0L, SeekOrigin.Begin);
                    using var md5 = MD5.Create();
                    var hash = md5.ComputeHash(fileStream);
                    return hash;
                }

                // Perform the download
                try
                {
                    result = await _moveServerService.DownloadPackageInChunks(packageGuid, _moveConfig, WriteToDisk, ComputeHash, fileStream.Length, stoppingToken);
                }
                catch (MoveServerAuthorizationException)
                {
                    await _moveServerService.GetToken(true);
                    // The retry reads the length again, so bytes written before the first attempt
                    // failed are kept.
                    result = await _moveServerService.DownloadPackageInChunks(packageGuid, _moveConfig, WriteToDisk, ComputeHash, fileStream.Length, stoppingToken);
                }
            }
            finally
            {
                fileStream?.Dispose();
            }

            // Handle transfer cancellation
            if (!result.Finished && result.FailureReason == Status.DownloadCancel)
            {
                DeleteTempFile(packageGuid);
                await _cancelTransmissionService.CancelDownloadPackage(_moveConfig.Guid, packageGuid, stoppingToken);
                _cancelTransmissionService.MarkPackageCancelled(_moveConfig.Guid, packageGuid);
            }

            return result;
        }
        catch (HashValidationException)
        {
            DeleteTempFile(packageGuid);
            throw;
        }
        catch (InvalidOffsetException)
        {
            DeleteTempFile(packageGuid);
            throw;
        }
    }
}
