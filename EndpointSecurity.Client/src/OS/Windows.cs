/*
 * Windows-specific helpers that report whether the operating system is 64-bit or a server edition,
 * and run an installer silently and return its exit code.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EndpointSecurity.Client.OS;

public class Windows : IOperatingSystem
{
    /// <summary>
    /// Imports the IsOS function from shlwapi by its ordinal rather than by name.
    /// </summary>
    [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
    private static extern bool IsOS(int os);

    public bool Is64Bit()
    {
        return Environment.Is64BitOperatingSystem;
    }

    public bool IsWindowsServer()
    {
        var isWindowsServer = IsOS(29);
        return isWindowsServer;
    }

    /// <summary>
    /// Starts the given file with silent, EULA-accepting arguments and no window, then checks every
    /// 100 ms whether it has exited. Cancelling ends the wait but does not stop the installer
    /// process. If cancellation arrives during the delay, Task.Delay throws instead of returning an
    /// exit code.
    /// </summary>
    public async Task<int> RunEsetInstaller(string fileName, CancellationToken cancellationToken)
    {
        using Process process = new();
        process.StartInfo.FileName = fileName;
        process.StartInfo.Arguments = "--silent --accepteula";
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.UseShellExecute = false;

        process.Start();
        while (!cancellationToken.IsCancellationRequested)
        {
            if (process.HasExited)
            {
                break;
            }
            await Task.Delay(100, cancellationToken);
        }

        var exitCode = process.ExitCode;

        return exitCode;
    }
}
