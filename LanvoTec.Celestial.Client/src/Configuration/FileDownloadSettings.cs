namespace LanvoTec.Celestial.Client.Configuration;

/// <summary>
/// Chunked file transfer settings (section "FileDownloadSettings").
/// </summary>
public class FileDownloadSettings
{
    public string FileTransferDirPath { get; set; } = "FileTransfer";
    public int DefaultChunkSize { get; set; } = 1024 * 1024;
    public int FileStreamBufferSize { get; set; } = 81920;
    public int MaxRetryAttempts { get; set; } = 3;
    public int RetryDelayMs { get; set; } = 500;
}
