using LanvoTec.Celestial.Client.Configuration;
using LanvoTec.Celestial.Client.Terminal;
using Microsoft.Extensions.Options;

namespace LanvoTec.Celestial.Client.Services;

/// <summary>
/// Implementation of file transfer service for file operations.
/// </summary>
public class FileTransferService : IFileTransferService
{
    private readonly ILogger<FileTransferService> _logger;
    private readonly ITerminalProcessService _terminalProcessService;
    private readonly IFileDownloadService _fileDownloadService;
    private readonly IFileUploadService _fileUploadService;
    private readonly ICelestialClientApi _celestialClientApi;
    private readonly FileUploadSettings _fileUploadOptions;

    public FileTransferService(
        ILogger<FileTransferService> logger,
        IFileDownloadService fileDownloadService,
        IFileUploadService fileUploadService,
        ITerminalProcessService terminalProcessService,
        ICelestialClientApi celestialClientApi,
        IOptions<FileUploadSettings> fileUploadOptions)
    {
        _logger = logger;
        _fileDownloadService = fileDownloadService;
        _fileUploadService = fileUploadService;
        _terminalProcessService = terminalProcessService;
        _celestialClientApi = celestialClientApi;
        _fileUploadOptions = fileUploadOptions.Value;
    }

    /// <inheritdoc/>
    public async Task TransferFileToClient(
        Guid sessionId, 
        Guid fileId, 
        string fileName,
        long fileSizeBytes,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // On success the server is told the absolute path where the file was saved.
            var filePath = await _fileDownloadService.DownloadFile(
                sessionId: sessionId,
                fileId: fileId,
                fileName: fileName,
                fileSizeBytes: fileSizeBytes,
                cancellationToken: cancellationToken);
            
            await _celestialClientApi.CompleteFileTransfer(
                sessionId,
                fileId,
                true,
                filePath: filePath,
                cancellationToken: cancellationToken);
            
            _logger.LogInformation(
                "File transfer completed successfully - SessionId: {SessionId}, FileId: {FileId}, FileName: {FileName}",
                sessionId, fileId, fileName);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "File transfer failed - SessionId: {SessionId}, FileId: {FileId}, FileName: {FileName}",
                sessionId, fileId, fileName);

            // Notify server of failure
            try
            {
                // The failure report uses a fixed message so local details are not sent; if the
                // report itself fails, that is only logged so the original exception is the one
                // rethrown.
                await _celestialClientApi.CompleteFileTransfer(
                    sessionId, 
                    fileId,
                    false,
                    "Unexpected error occurred while handling file transfer.",
                    cancellationToken: cancellationToken);
            }
            catch (Exception notifyEx)
            {
                _logger.LogError(
                    notifyEx,
                    "Failed to notify transfer failure for session {SessionId}",
                    sessionId);
            }

            // Rethrown even after the server has been notified, so the caller still sees the
            // failure.
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task TransferFileFromClient(
        Guid sessionId, 
        Guid fileId, 
        string filePath, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A path ending in a separator yields an empty name and is rejected before any file
            // access.
            var fileName = Path.GetFileName(filePath);
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("Cannot extract filename from path", nameof(filePath));
            }

            var fullFilePath = ResolveFilePath(filePath);
            // Size is checked before upload so too-large or empty files fail without contacting
            // the server.
            ValidateFileSize(fullFilePath);

            await _fileUploadService.UploadFileFromPath(
                sessionId, 
                fileId, 
                fullFilePath, 
                fileName, 
                cancellationToken);
            
            await _celestialClientApi.CompleteFileTransfer(
                sessionId,
                fileId,
                true,
                filePath: fullFilePath,
                cancellationToken: cancellationToken);

            _logger.LogInformation(
                "File upload completed successfully - SessionId: {SessionId}, FileId: {FileId}, FileName: {FileName}",
                sessionId, fileId, fileName);
        }
        catch (FileNotFoundException fnfEx)
        {
            _logger.LogDebug(
                fnfEx,
                "File upload failed - Failed to resolve file for upload for FilePath: {FilePath}",
                filePath);
            
            // A failure to notify here escapes the catch and replaces the FileNotFoundException
            // for the caller.
            await _celestialClientApi.CompleteFileTransfer(
                sessionId,
                fileId,
                false,
                $"'{filePath}' not found.",
                cancellationToken: cancellationToken);
            
            throw;
        }
        catch (InvalidOperationException exception) when (exception.Message.Contains("File size") && exception.Message.Contains("exceeds maximum"))
        {
            _logger.LogDebug(
                exception,
                "File upload failed - File size exceeds maximum allowed size for FilePath: {FilePath}",
                filePath);
            
            await _celestialClientApi.CompleteFileTransfer(
                sessionId,
                fileId,
                false,
                $"'{filePath}' exceeds the maximum allowed size.",
                cancellationToken: cancellationToken);
            
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "File upload failed - SessionId: {SessionId}, FilePath: {FilePath}",
                sessionId, filePath);

            await _celestialClientApi.CompleteFileTransfer(
                sessionId,
                fileId,
                false,
                "Unexpected error occurred while handling file transfer.",
                cancellationToken: cancellationToken);

            throw;
        }
    }
    
    /// <summary>
    /// Resolves and validates the file path.
    /// </summary>
    private static string ResolveFilePath(string filePath)
    {
        try
        {
            var fullPath = Path.GetFullPath(filePath);
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException($"File not found: {filePath} (resolved to: {fullPath})");
            }
            return fullPath;
        }
        catch (Exception ex) when (ex is not FileNotFoundException)
        {
            // Any failure to resolve the path, such as bad characters or a path too long, is
            // reported as not found so the caller gets one reason.
            throw new FileNotFoundException($"File not found: {filePath}", ex);
        }
    }

    /// <summary>
    /// Validates file size against configured limits.
    /// </summary>
    private void ValidateFileSize(string filePath)
    {
        var fileInfo = new FileInfo(filePath);
        var fileSizeBytes = fileInfo.Length;

        // The size limit is checked first, so a file that is too large never reaches the empty
        // check.
        if (fileSizeBytes > _fileUploadOptions.MaxFileSizeBytes)
        {
            throw new InvalidOperationException(
                $"File size ({FormatBytes(fileSizeBytes)}) exceeds maximum allowed size ({FormatBytes(_fileUploadOptions.MaxFileSizeBytes)})");
        }

        if (fileSizeBytes == 0)
        {
            throw new InvalidOperationException("Cannot upload empty file");
        }
    }

    /// <summary>
    /// Formats bytes to human-readable string.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int i = 0;
        // Each step divides by 1024 and stops at TB: 1536 gives "1.5 KB", 5 * 1024^5 gives "5120
        // TB".
        while (value >= 1024 && i < suffixes.Length - 1)
        {
            value /= 1024;
            i++;
        }

        return $"{value:0.##} {suffixes[i]}";
    }
}
