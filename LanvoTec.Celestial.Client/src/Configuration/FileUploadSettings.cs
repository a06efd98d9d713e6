namespace LanvoTec.Celestial.Client.Configuration;

/// <summary>
/// File upload settings (section "FileUploadSettings").
/// </summary>
public class FileUploadSettings
{
    public long MaxFileSizeBytes { get; set; } = 1024L * 1024 * 1024;
}
