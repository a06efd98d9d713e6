namespace LanvoTec.Celestial.Client.Services;

using Configuration;
using Helpers;
using Microsoft.Extensions.Options;

/// <summary>
/// Implementation of file download service for transferring files from server to client.
/// </summary>
public class FileDownloadService : IFileDownloadService
{
    private readonly ILogger<FileDownloadService> _logger;
    private readonly ICelestialClientApi _celestialClientApi;
    private readonly FileDownloadSettings _options;

    public FileDownloadService(
        ILogger<FileDownloadService> logger,
        ICelestialClientApi celestialClientApi,
        IOptions<FileDownloadSettings> options)
    {
        _logger = logger;
        _celestialClientApi = celestialClientApi;
        _options = options.Value;
    }

    /// <inheritdoc/>
    public async Task<string> DownloadFile(
        Guid sessionId,
        Guid fileId,
        string fileName,
        long fileSizeBytes,
        CancellationToken cancellationToken = default)
    {
        // Checks run before any file is created, so a rejected call leaves nothing behind to
        // delete.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("File name cannot be null or empty", nameof(fileName));
        }

        if (fileSizeBytes <= 0)
        {
            throw new ArgumentException("File size must be greater than zero", nameof(fileSizeBytes));
        }

        var outputDirectory = GetFileTransferDirectory();
        // Path.Combine drops the directory if fileName is rooted, and ".." segments can climb out;
        // the check below rejects both.
        var filePath = Path.Combine(outputDirectory, fileName);

        // If the name resolves to the directory itself or anywhere outside it, the call throws
        // before any write.
        if (!IsInsideDirectory(outputDirectory, filePath))
        {
            throw new ArgumentException("File name must refer to a file inside the file transfer directory", nameof(fileName));
        }

        try
        {
            _logger.LogDebug(
                "Starting chunked download - SessionId: {SessionId}, FileId: {FileId}, FileName: {FileName}, Size: {FileSizeBytes} bytes",
                sessionId, fileId, fileName, fileSizeBytes);
            
            await PerformChunkedDownload(sessionId, fileId, fileName, fileSizeBytes, filePath, cancellationToken);
            
            await VerifyFileIntegrity(sessionId, fileId, filePath, cancellationToken);
            
            _logger.LogDebug("Download completed successfully - SessionId: {SessionId}, FileId: {FileId}",
                sessionId, fileId);
            
            // The full path is returned so the completion report gives the server an absolute
            // location.
            return Path.GetFullPath(filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Download failed - SessionId: {SessionId}, FileId: {FileId}", sessionId, fileId);
            // On any failure, including cancellation or a failed integrity check, the partial or
            // unverified file is deleted before the exception is rethrown.
            DeleteFile(filePath);
            throw;
        }
    }

    private static bool IsInsideDirectory(string directory, string filePath)
    {
        var relativePath = Path.GetRelativePath(Path.GetFullPath(directory), Path.GetFullPath(filePath));
        // "." means the path is the directory itself; ".." or a "../" prefix means it lies above;
        // a rooted result means another drive or root. All count as outside.
        return relativePath != "."
            && relativePath != ".."
            && !relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(relativePath);
    }

    private void DeleteFile(string filePath)
    {
        try
        {
            // File.Delete does not throw when the file is absent, and any other error is only
            // logged so the original failure still propagates.
            File.Delete(filePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to cleanup file: {FilePath}", filePath);
        }
    }

    private string GetFileTransferDirectory()
    {
        var fileTransferDirPath = _options.FileTransferDirPath;
        // An existing directory is used as is; otherwise creation is tried once.
        if (Directory.Exists(fileTransferDirPath))
        {
            return fileTransferDirPath;
        }

        // 确保目录存在
        try
        {
            Directory.CreateDirectory(fileTransferDirPath);
            _logger.LogDebug("Created file transfer directory: {DirPath}", fileTransferDirPath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to create file transfer directory: {DirPath}. Falling back to current working directory", fileTransferDirPath);
            // If creation fails, files land in the process working directory instead, and the
            // containment check is made against that directory.
            fileTransferDirPath = Directory.GetCurrentDirectory();
        }

        return fileTransferDirPath;
    }
    
    /// <summary>
    /// Performs chunked file download.
    /// </summary>
    private async Task PerformChunkedDownload(
        Guid sessionId,
        Guid fileId,
        string fileName,
        long fileSizeBytes,
        string filePath,
        CancellationToken cancellationToken)
    {
        int chunkSize = _options.DefaultChunkSize;
        // The last chunk may be short: 2500 bytes in 1024-byte chunks gives 3 chunks, the last
        // covering bytes 2048-2499.
        int chunkCount = (int)Math.Ceiling((double)fileSizeBytes / chunkSize);

        _logger.LogDebug(
            "Starting download with ChunkSize: {ChunkSize}, ChunkCount: {ChunkCount}",
            chunkSize, chunkCount);

        // FileMode.Create truncates any existing file of the same name, and FileShare.None blocks
        // other access until the download ends.
        await using var fileStream = new FileStream(
            path: filePath, 
            mode: FileMode.Create,
            access: FileAccess.Write, 
            share: FileShare.None, 
            bufferSize: _options.FileStreamBufferSize, 
            useAsync: true);

        for (int chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
        {
            long startByte = (long)chunkIndex * chunkSize;
            // Clamping to fileSizeBytes - 1 keeps the final range within the file, since the end
            // byte is inclusive.
            long endByte = Math.Min(startByte + chunkSize - 1, fileSizeBytes - 1);

            await DownloadChunkWithRetry(
                sessionId, fileId, fileStream, chunkIndex, startByte, endByte, cancellationToken);
            
            _logger.LogDebug(
                "Chunk {ChunkIndex}/{ChunkCount} completed ({StartByte}-{EndByte})",
                chunkIndex + 1, chunkCount, startByte, endByte);
        }

        _logger.LogDebug(
            "All chunks have been downloaded successfully: {FileName}",
            fileName);
    }

    /// <summary>
    /// Downloads a chunk with retry logic.
    /// </summary>
    private async Task DownloadChunkWithRetry(
        Guid sessionId,
        Guid fileId,
        Stream fileStream,
        int chunkIndex,
        long startByte,
        long endByte,
        CancellationToken cancellationToken)
    {
        int attempts = 0;
        Exception? lastException = null;

        // If MaxRetryAttempts is 0 or less the loop never runs and the chunk fails at once, with a
        // null inner exception.
        while (attempts < _options.MaxRetryAttempts)
        {
            try
            {
                await DownloadChunk(sessionId, fileId, fileStream, startByte, endByte, cancellationToken);
                return; // Success
            }
            catch (Exception ex) when (attempts < _options.MaxRetryAttempts - 1)
            {
                lastException = ex;
                attempts++;
                
                _logger.LogDebug(ex,
                    "Chunk {ChunkIndex} download attempt {Attempt} failed, retrying in {DelayMs}ms...",
                    chunkIndex,
                    attempts,
                    _options.RetryDelayMs * attempts);
                
                // Backoff grows linearly: with RetryDelayMs 500 the waits are 500, 1000, 1500 ms.
                // Cancellation during the wait throws out of the retry loop.
                await Task.Delay(_options.RetryDelayMs * attempts, cancellationToken);
            }
        }

        throw new InvalidOperationException(
            $"Failed to download chunk {chunkIndex} after {_options.MaxRetryAttempts} attempts",
            lastException);
    }
    
    /// <summary>
    /// Downloads a single file chunk from the server without holding the full chunk in memory.
    /// </summary>
    private async Task DownloadChunk(
        Guid sessionId, 
        Guid fileId,
        Stream fileStream, 
        long startByte,
        long endByte, 
        CancellationToken cancellationToken)
    {
        using var response = await _celestialClientApi.DownloadFileChunk(
            sessionId: sessionId,
            fileId: fileId,
            startByte: startByte,
            endByte: endByte,
            cancellationToken: cancellationToken);
        
        await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        
        // Seeking to startByte makes a retried chunk overwrite its own partial bytes instead of
        // appending after them.
        fileStream.Seek(startByte, SeekOrigin.Begin);
        
        var buffer = new byte[_options.DefaultChunkSize];
        // The cast to int assumes a chunk never exceeds int.MaxValue bytes, which holds while the
        // range comes from an int chunk size.
        int expectedSize = (int)(endByte - startByte + 1);
        int totalBytesRead = 0;

        while (totalBytesRead < expectedSize)
        {
            int bytesToRead = Math.Min(buffer.Length, expectedSize - totalBytesRead);
            var bytesRead = await contentStream.ReadAsync(buffer.AsMemory(0, bytesToRead), cancellationToken);
            
            if (bytesRead == 0)
            {
                // A stream that ends early leaves a short count, which the check below turns into
                // an exception so the retry loop can try again.
                break;
            }
            
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            totalBytesRead += bytesRead;
        }

        if (totalBytesRead != expectedSize)
        {
            throw new InvalidDataException($"Chunk size mismatch: expected {expectedSize}, got {totalBytesRead}");
        }
    }

    /// <summary>
    /// Verifies file integrity using MD5 hash.
    /// </summary>
    private async Task VerifyFileIntegrity(
        Guid sessionId,
        Guid fileId,
        string filePath, 
        CancellationToken cancellationToken)
    {
        // The hash covers the whole file on disk, so it runs only after every chunk is written.
        var md5Hash = FileHashHelper.CalculateMD5(filePath);

        await _celestialClientApi.VerifyFileIntegrity(
            sessionId: sessionId,
            fileId: fileId,
            md5Hash: md5Hash,
            cancellationToken: cancellationToken);
    }
}
