/*
 * Keeps the ESET installer at the given path, downloading it into a file with "temp_" put in front
 * of fileName so that an interrupted download can be resumed on a later attempt.
 * DownloadEsetInstaller loops through a fixed sequence: it checks the configuration flag,
 * validates any existing installer by its digital signature, otherwise has DownloadTempFile fetch
 * the missing bytes, then moves the temp file onto the installer name and loops back to validate
 * it. DownloadFile streams the response body in 128 KB reads. It posts installation status and
 * percentage through the endpoint HTTP client at the start, then every two minutes, and finally on
 * failure or completion.
 */
using System.Net.Http.Headers;
using EndpointSecurity.Client.Enums;
using EndpointSecurity.Client.Interface;
using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace EndpointSecurity.Client.Processes;

public class EsetDownloadService : IEsetDownloadService
{
    private readonly ILogger<EsetDownloadService> _logger;
    private readonly IConfigurationService _configurationService;
    private readonly IEndpointHttpClientService _endpointHttpClientService;
    private readonly IDigitalSignatureValidator _digitalSignatureValidator;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Pause between HEAD requests in GetDownloadFileSize while the server sends no Content-Length.
    /// </summary>
    private readonly TimeSpan _delay;
    /// <summary>
    /// Minimum time between progress reports during a download; it is checked after each chunk, so
    /// a report can come up to one chunk read late.
    /// </summary>
    private readonly TimeSpan _reportProgressInterval;

    public EsetDownloadService(ILogger<EsetDownloadService> logger, IConfigurationService configurationService, IEndpointHttpClientService endpointHttpClientService, IDigitalSignatureValidator digitalSignatureValidator , HttpClient httpClient)
    {
        _logger = logger;
        _configurationService = configurationService;
        _endpointHttpClientService = endpointHttpClientService;
        _digitalSignatureValidator = digitalSignatureValidator;
        _httpClient = httpClient;
        _delay = TimeSpan.FromSeconds(10);
        _reportProgressInterval = TimeSpan.FromMinutes(2);
    }

    /// <summary>
    /// 1. Validate already existing installer
    /// 2. If installer is not valid, check if there is a temp/partial installer file and continue download
    /// 3. If installer file is fully downloaded, destroy the temp extension
    /// </summary>
    public async Task<bool> DownloadEsetInstaller(string fileName, Uri downloadUrl, CancellationToken cancellationToken)
    {
        // A completed download and move come back to this loop, so the new file is validated
        // before true is returned; a file that fails validation is deleted and downloaded again.
        while (true)
        {
            // This is checked on every pass, so a missing configuration or a disabled setting ends
            // the loop with false, including after DownloadFile has stopped for the same reason.
            if (_configurationService.Configuration?.DownloadAutomatically != true)
            {
                _logger.LogInformation("The automatic download of ESET installer is not allowed.");
                return false;
            }

            var validEsetInstaller = ValidateEsetInstaller(fileName);
            if (validEsetInstaller)
                return true;
            
            // The partial download keeps this name between passes, so GetTempFileSize can resume
            // from its length.
            var tempFileName = $"temp_{fileName}";

            var downloadCompleted = await DownloadTempFile(tempFileName, downloadUrl, cancellationToken);
            if (!downloadCompleted)
                continue;


            // Overwrites any existing installer; the next pass validates the result.
            CreateEsetInstallerFromTempFile(fileName, tempFileName);

            
        }
    }
    
    
    /// <summary>
    /// Returns true only for an existing file whose signature passes; an existing file that fails
    /// is deleted, so it is not found again on later checks.
    /// </summary>
    private bool ValidateEsetInstaller(string fileName)
    {
        _logger.LogInformation("Looking for ESET installer named {fileName}",fileName);
        if (File.Exists(fileName)) 
        {
            // The validator receives the absolute path, resolved against the current directory.
            if (_digitalSignatureValidator.IsValid(Path.GetFullPath(fileName)))
            {
                _logger.LogInformation("Found valid ESET installer: Skipping download");
                return true;
            }

            _logger.LogWarning("Found invalid ESET installer: Removing file");
            File.Delete(fileName);
        }
        else
        {
            _logger.LogInformation("ESET installer Not found");
        }

        return false;
    }

    /// <summary>
    /// Resumes from the temp file's current length and returns true at once when the temp file
    /// already holds the server's full length; otherwise it returns whatever DownloadFile returns.
    /// </summary>
    private async Task<bool> DownloadTempFile(string tempFileName, Uri downloadUrl, CancellationToken cancellationToken)
    {
        var startByte = GetTempFileSize(tempFileName);
        var fileLength = await GetDownloadFileSize(downloadUrl, cancellationToken);
        if (IsTempFileDownloaded(startByte, fileLength))
            return true;

        var result = await DownloadFile(downloadUrl, tempFileName, startByte, fileLength, cancellationToken);
        return result;
    }

    private static long GetTempFileSize(string tempFileName)
    {
        long startByte = 0;
        if (File.Exists(tempFileName))
        {
            var fileInfo = new FileInfo(tempFileName);
            startByte = fileInfo.Length;
        }

        return startByte;
    }

    private async Task<long> GetDownloadFileSize(Uri downloadUrl, CancellationToken cancellationToken)
    {
        long fileLength;
        // There is no retry limit; the loop ends when a length arrives or when cancellation throws
        // during the delay.
        while (true)
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, downloadUrl);
            using var response = _httpClient.SendAsync(request, cancellationToken).Result;
            if (response.Content.Headers.ContentLength != null)
            {
                fileLength = response.Content.Headers.ContentLength ?? -1;
                break;
            }

            await Task.Delay(_delay, cancellationToken);
        }

        return fileLength;
    }
    

    /// <summary>
    /// Download file and report progress
    /// </summary>
    /// <returns>true if the file has been downloaded, false if call should be repeated</returns>
    public async Task<bool> DownloadFile(Uri downloadUrl, string tempFileName, long startByte, long totalBytes, CancellationToken cancellationToken)
    {
        if (startByte == 0)
        {
            _logger.LogInformation("Starting download from {DownloadUrl}", downloadUrl);
        }
        else
        {
            _logger.LogInformation("Resuming download from byte {StartByte} of {TotalBytes}", startByte, totalBytes);
        }
        
        await ReportDownloadProgress(startByte, totalBytes, cancellationToken);

        await using var fileStream = new FileStream(tempFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        // Seeking to startByte makes new bytes land after the part already on disk; with startByte
        // 0 the file is written from its beginning.
        fileStream.Seek(startByte, SeekOrigin.Begin);

        using var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
        // The range is inclusive at both ends, so startByte 1000 with totalBytes 5000 requests
        // bytes 1000-4999; when no positive length is known, the whole body is requested.
        if (totalBytes > 0)
        {
            request.Headers.Range = new RangeHeaderValue(startByte, totalBytes - 1);
        }
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);


        // A failed response reports DownloadFailed at 0% and returns false, so the caller loops
        // and tries again.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogInformation("Download status code does not indicate success: {Status}", response.StatusCode);
            await _endpointHttpClientService.PostEsetInstallationStatus(EEsetInstallationStatus.DownloadFailed, 0, cancellationToken);
            return false;
        }

        await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        
        DateTime startTime = DateTime.Now;
        int bytesDownloaded = 0;
        long totalBytesDownloaded = startByte;
        do
        {
            // Switching automatic download off mid-transfer stops here with false; the partial
            // temp file stays for a later resume.
            if (_configurationService.Configuration?.DownloadAutomatically != true)
            {
                _logger.LogInformation("Download aborted.");
                return false;
            }

            var chunkSize = 131072;
            var chunkStartTime = DateTime.Now;
            bytesDownloaded = await DownloadChunkToFile(contentStream, fileStream, chunkSize, TimeSpan.FromMinutes(30), cancellationToken);
            
            totalBytesDownloaded += bytesDownloaded;
            var duration = DateTime.Now - startTime;
            // startTime is reset after each report, so there is at most one report per interval;
            // with 2 minutes, a chunk ending at 2:05 triggers a report and the next comes at about
            // 4:05 or later.
            if (duration > _reportProgressInterval)
            {
                await ReportDownloadProgress(totalBytesDownloaded, totalBytes, cancellationToken);
                startTime = DateTime.Now;
            }
            
            _logger.LogInformation( "Download of {size} KB completed in {duration} msec.", chunkSize / 1024, (DateTime.Now - chunkStartTime).TotalMilliseconds);
        }
        while (bytesDownloaded > 0);
        
        _logger.LogInformation("Completed download from {DownloadUrl}", downloadUrl);
        // Completion is posted as 100% without comparing the received bytes against totalBytes.
        await _endpointHttpClientService.PostEsetInstallationStatus(EEsetInstallationStatus.DownloadCompleted, 100, cancellationToken);
        
        return true;
    }

    /// <summary>
    /// Reads one buffer from the response and writes what was read; it returns that count, which is
    /// 0 at the end of the stream.
    /// </summary>
    private static async Task<int> DownloadChunkToFile(Stream contentStream, Stream outputStream, int chunkSize, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var timeOutToken = new CancellationTokenSource();
        using var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeOutToken.Token);
        
        // The timeout applies only to the read, which uses the linked token; the write uses the
        // caller's token alone.
        timeOutToken.CancelAfter(timeout);

        try
        {
            var buffer = new byte[chunkSize];
            var bytesRead = await contentStream.ReadAsync(buffer, linkedToken.Token);

            if (bytesRead > 0)
                await outputStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            
            return bytesRead;
        }
        catch (TaskCanceledException e)
        {
            // Separates the 30-minute read timeout, rethrown as TimeoutException, from
            // cancellation by the caller, which propagates unchanged.
            if (timeOutToken.Token.IsCancellationRequested)
                throw new TimeoutException($"Download of chunk timed out after {timeout.TotalMinutes} minutes.", e);
            throw;
        }
    }

    private async Task ReportDownloadProgress(long bytesRead, long totalBytes, CancellationToken cancellationToken)
    {
        var progress = CalculateProgress(bytesRead, totalBytes);
        _logger.LogInformation("Download progress: {Progress}%", progress);
        await _endpointHttpClientService.PostEsetInstallationStatus(EEsetInstallationStatus.DownloadStarted, progress, cancellationToken);
    }

    private static int CalculateProgress(long bytesRead, long totalBytes)
    {
        // A length of -1 means unknown and gives 0; otherwise the result is a rounded percentage,
        // so 1,000 of 4,000 bytes gives 25.
        return totalBytes == -1 ? 0 : (int) Math.Round(((double) bytesRead / totalBytes) * 100.0);
    }

    private static bool IsTempFileDownloaded(long startByte, long totalBytes)
    {
        // Requires a non-empty temp file at least as long as the server's length: 5,000 of 5,000
        // counts as done, while 0 of 0 still goes on to DownloadFile.
        return startByte >= totalBytes && startByte != 0;
    }

    private static void CreateEsetInstallerFromTempFile(string fileName, string tempFileName)
    {
        File.Move(tempFileName, fileName, true);
    }
}
