/*
 * Downloads an installer from the given URL into the named file, returning success.
 */
namespace EndpointSecurity.Client.Interface;

public interface IEsetDownloadService
{
    Task<bool> DownloadEsetInstaller(string fileName, Uri downloadUrl, CancellationToken cancellationToken);
}
