namespace LanvoTec.Celestial.Client.Services;

/// <summary>
/// Operations of the Celestial server RESTful API (cc-client-public-api).
/// </summary>
public interface ICelestialClientApi
{
    Task MarkSessionAsReady(Guid sessionId, CancellationToken cancellationToken = default);

    Task PostResponseData(Guid sessionId, string data, CancellationToken cancellationToken = default);

    Task MarkSessionAsStopped(Guid sessionId, string reason, CancellationToken cancellationToken = default);

    Task UpdateInstallationSessionState(List<Guid> sessionIds, CancellationToken cancellationToken = default);

    Task PostClientUtcTime(DateTime utcTime, CancellationToken cancellationToken = default);

    Task<HttpResponseMessage> DownloadFileChunk(Guid sessionId, Guid fileId, long startByte, long endByte,
        CancellationToken cancellationToken = default);

    Task<HttpResponseMessage> UploadFileChunk(Guid sessionId, Guid fileId, string fileName, long startByte, long endByte,
        Stream chunkData, long totalFileSize, CancellationToken cancellationToken = default);

    Task VerifyFileIntegrity(Guid sessionId, Guid fileId, string md5Hash, CancellationToken cancellationToken = default);

    Task CompleteFileTransfer(Guid sessionId, Guid fileId, bool isSuccess, string? failureReason = null,
        string? filePath = null, CancellationToken cancellationToken = default);
}
