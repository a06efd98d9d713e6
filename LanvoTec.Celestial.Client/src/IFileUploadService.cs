namespace LanvoTec.Celestial.Client.Services;

/// <summary>
/// Transfers files from client to server.
/// </summary>
public interface IFileUploadService
{
    /// <summary>
    /// Uploads the file in chunks and verifies it with the server.
    /// </summary>
    Task UploadFileFromPath(Guid sessionId, Guid fileId, string filePath, string fileName,
        CancellationToken cancellationToken = default);
}
