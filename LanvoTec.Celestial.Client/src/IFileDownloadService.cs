namespace LanvoTec.Celestial.Client.Services;

/// <summary>
/// Transfers files from server to client.
/// </summary>
public interface IFileDownloadService
{
    /// <summary>
    /// Downloads the file in chunks into the file transfer directory, verifies it with the server
    /// and returns its full path.
    /// </summary>
    Task<string> DownloadFile(Guid sessionId, Guid fileId, string fileName, long fileSizeBytes,
        CancellationToken cancellationToken = default);
}
