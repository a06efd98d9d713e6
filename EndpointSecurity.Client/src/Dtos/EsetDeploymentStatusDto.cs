/*
 * Reports the installation status, the download progress and an optional installer exit code.
 */
using EndpointSecurity.Client.Enums;

namespace EndpointSecurity.Client.Dtos;

public class EsetDeploymentStatusDto
{
    public EEsetInstallationStatus Status { get; set; }
    public int DownloadProgress { get; set; }
    public int? ExitCode { get; set; }
}
