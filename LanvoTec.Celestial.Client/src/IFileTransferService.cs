namespace LanvoTec.Celestial.Client.Services;

/// <summary>
/// File operations of a session, each reported to the server as completed or failed.
/// </summary>
public interface IFileTransferService
{
    Task TransferFileToClient(Guid sessionId, Guid fileId, string fileName, long fileSizeBytes,
        CancellationToken cancellationToken = default);

    Task TransferFileFromClient(Guid sessionId, Guid fileId, string filePath, CancellationToken cancellationToken = default);
}
