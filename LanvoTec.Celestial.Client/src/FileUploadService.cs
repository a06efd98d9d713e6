namespace LanvoTec.Celestial.Client.Services;

using Configuration;
using Helpers;
using Microsoft.Extensions.Options;

/// <summary>
/// Implementation of file upload service for transferring files from client to server, in chunks
/// of the same size and with the same retries as the download.
/// </summary>
public class FileUploadService : IFileUploadService
{
    private readonly ILogger<FileUploadService> _logger;
    private readonly ICelestialClientApi _celestialClientApi;
    private readonly FileDownloadSettings _options;

    public FileUploadService(
        ILogger<FileUploadService> logger,
        ICelestialClientApi celestialClientApi,
        IOptions<FileDownloadSettings> options)
    {
        _logger = logger;
        _celestialClientApi = celestialClientApi;
        _options = options.Value;
    }

    /// <inheritdoc/>
    public async Task UploadFileFromPath(
        Guid sessionId,
        Guid fileId,
        string filePath,
        string fileName,
        CancellationToken cancellationToken = default)
    {
        await using var fileStream = new FileStream(
            path: filePath,
            mode: FileMode.Open,
            access: FileAccess.Read,
            share: FileShare.Read,
            bufferSize: _options.FileStreamBufferSize,
            useAsync: true);

        long fileSizeBytes = fileStream.Length;
        int chunkSize = _options.DefaultChunkSize;
        int chunkCount = (int)Math.Ceiling((double)fileSizeBytes / chunkSize);
        var buffer = new byte[chunkSize];

        _logger.LogDebug(
            "Starting chunked upload - SessionId: {SessionId}, FileId: {FileId}, FileName: {FileName}, Size: {FileSizeBytes} bytes, ChunkCount: {ChunkCount}",
            sessionId, fileId, fileName, fileSizeBytes, chunkCount);

        for (int chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
        {
            long startByte = (long)chunkIndex * chunkSize;
            long endByte = Math.Min(startByte + chunkSize - 1, fileSizeBytes - 1);
            int length = (int)(endByte - startByte + 1);

            fileStream.Seek(startByte, SeekOrigin.Begin);
            await fileStream.ReadExactlyAsync(buffer.AsMemory(0, length), cancellationToken);

            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // A fresh stream per attempt, since a failed send may have read part of it.
                    using var response = await _celestialClientApi.UploadFileChunk(
                        sessionId, fileId, fileName, startByte, endByte,
                        new MemoryStream(buffer, 0, length, writable: false), fileSizeBytes, cancellationToken);
                    break;
                }
                catch (Exception ex) when (attempt < _options.MaxRetryAttempts)
                {
                    _logger.LogDebug(ex,
                        "Chunk {ChunkIndex} upload attempt {Attempt} failed, retrying in {DelayMs}ms...",
                        chunkIndex, attempt, _options.RetryDelayMs * attempt);
                    await Task.Delay(_options.RetryDelayMs * attempt, cancellationToken);
                }
            }

            _logger.LogDebug(
                "Chunk {ChunkIndex}/{ChunkCount} uploaded ({StartByte}-{EndByte})",
                chunkIndex + 1, chunkCount, startByte, endByte);
        }

        await _celestialClientApi.VerifyFileIntegrity(
            sessionId: sessionId,
            fileId: fileId,
            md5Hash: FileHashHelper.CalculateMD5(filePath),
            cancellationToken: cancellationToken);

        _logger.LogDebug("Upload completed successfully - SessionId: {SessionId}, FileId: {FileId}", sessionId, fileId);
    }
}
