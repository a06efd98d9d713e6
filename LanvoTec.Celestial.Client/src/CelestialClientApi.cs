using System.Net.Http.Headers;
using System.Net.Http.Json;
using LanvoTec.Services.DigitalPlaformClient;

namespace LanvoTec.Celestial.Client.Services;

/// <summary>
/// Client for operations targeting the Celestial server RESTful API.
/// </summary>
public class CelestialClientApi : ICelestialClientApi
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<CelestialClientApi> _logger;
    private readonly ILanvoTecClientService _lanvoTecClientService;
    private string _baseUrl = string.Empty;

    public CelestialClientApi(
        HttpClient httpClient, 
        ILogger<CelestialClientApi> logger,
        ILanvoTecClientService lanvoTecClientService
        )
    {
        _httpClient = httpClient;
        _logger = logger;
        _lanvoTecClientService  = lanvoTecClientService;
    }
    
    /// <summary>
    /// The base URL is looked up once and cached; while the lookup returns null the cache stays
    /// empty, so every call asks again and the routes below are built on an empty base.
    /// </summary>
    private async ValueTask<string> GetBaseUrl()
    {
        if (_baseUrl.Length==0)
        {
            // The second argument is passed as false; what it controls is decided by the client
            // service, not here.
            var serverBaseUrl = await _lanvoTecClientService.GetServerUrl("cc-client-public-api", false);
            if (serverBaseUrl!=null)
            {
                _baseUrl = serverBaseUrl.ToString();
            }
        }
        return _baseUrl;
    }

    /// <summary>
    /// Mark a pending session as Ready for activation.
    /// </summary>
    public async Task MarkSessionAsReady(Guid sessionId, CancellationToken cancellationToken = default)
    {
        try
        {
            var baseUrl = await GetBaseUrl();
            // POST with no body: the route alone tells the server the session is ready.
            var hrefUrl = $"{baseUrl}/api/v1/Session/{sessionId}/RemoteTerminal";
            // Only HttpRequestException is caught below; cancellation and other failures pass
            // through to the caller without being logged.
            var response = await _httpClient.PostAsync(hrefUrl, null, cancellationToken);
            // A non-success status raises HttpRequestException, so it reaches the catch below, is
            // logged and rethrown, and callers see one exception type for both network and status
            // failures.
            response.EnsureSuccessStatusCode();
            _logger.LogInformation("Session {SessionId} marked as ready.", sessionId);
        }
        catch (HttpRequestException e)
        {
            _logger.LogError(
                "Error marking session {SessionId} as ready. Error: {ErrorMessage}",
                sessionId, e.Message);
            throw;
        }
    }

    /// <summary>
    /// Post response data for a specific session.
    /// </summary>
    public async Task PostResponseData(
        Guid sessionId, string data, CancellationToken cancellationToken = default)
    {
        try
        {
            var baseUrl = await GetBaseUrl();
            // The ":Data" suffix is part of the route path and selects the action; the output
            // itself travels as a JSON string body.
            var hrefUrl = $"{baseUrl}/api/v1/Session/{sessionId}/RemoteTerminal/:Data";
            var content = JsonContent.Create<string>(data);
            var response = await _httpClient.PostAsync(
                requestUri: hrefUrl, content: content, cancellationToken: cancellationToken);
            response.EnsureSuccessStatusCode();
            _logger.LogDebug("Posted response data for session {SessionId}.", sessionId);
        }
        catch (HttpRequestException e)
        {
            _logger.LogError(
                "Error posting response data for session {SessionId}. Error: {ErrorMessage}",
                sessionId, e.Message);
            throw;
        }
    }
    
    /// <summary>
    /// Mark a session as stopped with a reason.
    /// </summary>
    public async Task MarkSessionAsStopped(Guid sessionId, string reason, CancellationToken cancellationToken = default)
    {
        try
        {
            var baseUrl = await GetBaseUrl();
            var hrefUrl = $"{baseUrl}/api/v1/Session/{sessionId}/RemoteTerminal/:Stop";
            // The reason is sent as a bare JSON string, so the server gets the text with quotes
            // and escaping applied.
            var content = JsonContent.Create<string>(reason);
            var response = await _httpClient.PostAsync(
                requestUri: hrefUrl, content: content, cancellationToken: cancellationToken);
            response.EnsureSuccessStatusCode();
            _logger.LogInformation("Session {SessionId} marked as stopped with reason {Reason}.", sessionId, reason);
        }
        catch (HttpRequestException e)
        {
            _logger.LogError(
                "Error marking session {SessionId} as stopped. Error: {ErrorMessage}",
                sessionId, e.Message);
            throw;
        }
    }
    
    /// <summary>
    /// Update remote with active sessions.
    /// </summary>
    public async Task UpdateInstallationSessionState(List<Guid> sessionIds, CancellationToken cancellationToken = default)
    {
        try
        {
            var baseUrl = await GetBaseUrl();
            // PUT replaces the server's view with this full list; an empty list reports that no
            // sessions are active.
            var hrefUrl = $"{baseUrl}/api/v1/RemoteTerminal";
            var content = JsonContent.Create<List<Guid>>(sessionIds);
            var response = await _httpClient.PutAsync(
                requestUri: hrefUrl, content: content, cancellationToken: cancellationToken);
            response.EnsureSuccessStatusCode();
            // The log lists every id, so the line grows with the number of active sessions.
            _logger.LogInformation("Updated remote with active sessions: {SessionIds}", string.Join(", ", sessionIds));
        }
        catch (HttpRequestException e)
        {
            _logger.LogError("Error updating remote sessions. Error: {ErrorMessage}", e.Message);
            throw;
        }
    }
    
    /// <summary>
    /// Post client UTC time for server time calibration.
    /// </summary>
    public async Task PostClientUtcTime(DateTime utcTime, CancellationToken cancellationToken = default)
    {
        try
        {
            var baseUrl = await GetBaseUrl();
            var hrefUrl = $"{baseUrl}/api/v1/ClientTime";
            // The value is serialized as given; a DateTime of Local or Unspecified kind is not
            // converted to UTC here.
            var content = JsonContent.Create<DateTime>(utcTime);
            var response = await _httpClient.PostAsync(
                requestUri: hrefUrl, content: content, cancellationToken: cancellationToken);
            response.EnsureSuccessStatusCode();
            _logger.LogInformation("Posted client UTC time {UtcTime}.", utcTime);
        }
        catch (HttpRequestException e)
        {
            _logger.LogError("Error posting client UTC time. Error: {ErrorMessage}", e.Message);
            throw;
        }
    }
    
    /// <summary>
    /// Download a file chunk from the server.
    /// </summary>
    public async Task<HttpResponseMessage> DownloadFileChunk(Guid sessionId, Guid fileId, long startByte, long endByte,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var baseUrl = await GetBaseUrl();
            var hrefUrl = $"{baseUrl}/api/v1/Session/{sessionId}/RemoteTerminal/File/{fileId}";
            // Disposing the request does not dispose the response, which is returned and owned by
            // the caller.
            using var request = new HttpRequestMessage(HttpMethod.Get, hrefUrl);
            // The Range header is inclusive at both ends: startByte 0 and endByte 1023 ask for
            // 1024 bytes.
            request.Headers.Range = new RangeHeaderValue(startByte, endByte);
            var response = await _httpClient.SendAsync(
                request: request,
                completionOption: HttpCompletionOption.ResponseHeadersRead,
                cancellationToken: cancellationToken);
            response.EnsureSuccessStatusCode();
            return response;
        }
        catch (HttpRequestException e)
        {
            _logger.LogError(
                "Error downloading file chunk for SessionId: {SessionId}, FileId: {FileId}. Error: {ErrorMessage}",
                sessionId, fileId, e.Message);
            throw;
        }
    }
    
    /// <summary>
    /// Upload a file chunk to the server.
    /// </summary>
    public async Task<HttpResponseMessage> UploadFileChunk(
        Guid sessionId, 
        Guid fileId, 
        string fileName, 
        long startByte, 
        long endByte, 
        Stream chunkData, 
        long totalFileSize, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var baseUrl = await GetBaseUrl();
            var hrefUrl = $"{baseUrl}/api/v1/Session/{sessionId}/RemoteTerminal/File/{fileId}";
            using var request = new HttpRequestMessage(HttpMethod.Post, hrefUrl);
            request.Headers.Add("X-File-Name", fileName);
            // The stream is read from its current position and is not disposed here; the caller
            // keeps ownership of chunkData.
            var content = new StreamContent(chunkData);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The length is inclusive: bytes 0 to 1023 give 1024. If the stream holds a different
            // count than this, the send fails.
            content.Headers.ContentLength = endByte - startByte + 1;
            // Content-Range tells the server where the chunk sits in the whole file, for example
            // "bytes 1024-2047/5000".
            content.Headers.Add("Content-Range", $"bytes {startByte}-{endByte}/{totalFileSize}");
            request.Content = content;
            // The response is returned undisposed after a success check; the caller must dispose
            // it.
            var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            return response;
        }
        catch (HttpRequestException e)
        {
            _logger.LogError(
                "Error uploading file chunk for session {SessionId}, FileId: {FileId}, FileName: {FileName}. Error: {ErrorMessage}",
                sessionId, fileId, fileName, e.Message);
            throw;
        }
    }
    
    /// <summary>
    /// Verify file integrity.
    /// </summary>
    public async Task VerifyFileIntegrity(
        Guid sessionId, 
        Guid fileId,
        string md5Hash,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var baseUrl = await GetBaseUrl();
            var hrefUrl = $"{baseUrl}/api/v1/Session/{sessionId}/RemoteTerminal/File/{fileId}/:Verify";
            // The hash is posted as a JSON string, and a rejected hash shows up as a non-success
            // status that raises here.
            var response = await _httpClient.PostAsJsonAsync(hrefUrl, md5Hash, cancellationToken);
            response.EnsureSuccessStatusCode();
            _logger.LogDebug(
                "Verification succeeded for SessionId: {SessionId}, FileId: {FileId}",
                sessionId, fileId);
        }
        catch (HttpRequestException e)
        {
            _logger.LogError(
                "Verification failed for SessionId: {SessionId}, FileId: {FileId}. ErrorMessage: {Error}",
                sessionId, fileId, e.Message);
            throw;
        }
    }
    
    /// <summary>
    /// Complete file transfer.
    /// </summary>
    public async Task CompleteFileTransfer(
        Guid sessionId, 
        Guid fileId,
        bool isSuccess,
        string? failureReason = null,
        string? filePath = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var baseUrl = await GetBaseUrl();
            var hrefUrl = $"{baseUrl}/api/v1/Session/{sessionId}/RemoteTerminal/File/{fileId}/:Complete";
            // An anonymous object is serialized with its property names as written, so renaming
            // one changes the JSON field the server reads.
            var response = await _httpClient.PostAsJsonAsync(
                requestUri: hrefUrl,
                value: new
                {
                    IsSuccess = isSuccess,
                    FailureReason = failureReason,
                    FilePath = filePath
                },
                cancellationToken: cancellationToken);
            response.EnsureSuccessStatusCode();
            _logger.LogInformation("File transfer status updated with Status: {Status} for SessionId: {SessionId}, FileId: {FileId}",
                isSuccess ? "Completed" : "Failed", sessionId, fileId);
        }
        catch (HttpRequestException e)
        {
            // Logged and rethrown, so a caller already in a failure path must catch this itself or
            // it hides the first error.
            _logger.LogError( "Error updating file transfer status for SessionId: {SessionId}, FileId: {FileId}. ErrorMessage: {Error}", sessionId, fileId, e.Message);
            throw;
        }
    }
}
