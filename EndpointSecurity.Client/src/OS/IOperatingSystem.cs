/*
 * Reports bitness and server edition, and runs the installer, returning an integer result.
 */
namespace EndpointSecurity.Client.OS;

public interface IOperatingSystem
{
    bool Is64Bit();
    bool IsWindowsServer();
    Task<int> RunEsetInstaller(string fileName, CancellationToken cancellationToken);
}
