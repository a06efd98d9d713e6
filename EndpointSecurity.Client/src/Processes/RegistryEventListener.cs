/*
 * Reads the ESET agent's instance identifier and version from the Windows registry, and searches
 * the uninstall entries for software by display name. Both methods throw InvalidOperationException
 * on other platforms. Both choose the 32-bit registry view on x86 and the 64-bit view otherwise.
 */
using System.Runtime.InteropServices;
using EndpointSecurity.Client.Interface;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace EndpointSecurity.Client.Processes;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class RegistryEventListener : IRegistryEventListener
{
    private readonly ILogger<RegistryEventListener> _logger;

    public RegistryEventListener(ILogger<RegistryEventListener> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Any failure returns (Guid.Empty, empty string) after logging, including a missing key or
    /// value or an identifier that is not a GUID. Callers must treat Guid.Empty as "not found".
    /// </summary>
    public (Guid installationKey, string Version) GetEsetInformation()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new InvalidOperationException("Tried to read registry on non-Windows platform");
        }

        try
        {
            // On a 64-bit OS, the 64-bit view reads the native key even from a 32-bit process.
            RegistryView view = RuntimeInformation.OSArchitecture is Architecture.X86
                ? RegistryView.Registry32
                : RegistryView.Registry64;

            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)
                .OpenSubKey(@"SOFTWARE\ESET\RemoteAdministrator\Agent\CurrentVersion\Info");

            string instanceId = key?.GetValue("ProductInstanceID")?.ToString()
                                ?? throw new KeyNotFoundException("No ESET Product instance found");
            string esetVersion = key?.GetValue("ProductVersion")?.ToString()
                                 ?? throw new KeyNotFoundException("No ESET version found");

            var esetInstanceId = Guid.Parse(instanceId);
            return (esetInstanceId, esetVersion);
        }
        catch (Exception e)
        {
            _logger.LogError("Could not read ESET information from registry. Error: {error}", e.Message);
            return (Guid.Empty, string.Empty);
        }
    }

    public bool IsSoftwareInstalled(string softwareName)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new InvalidOperationException("Tried to read registry on non-Windows platform");
        }

        RegistryView view = RuntimeInformation.OSArchitecture is Architecture.X86
            ? RegistryView.Registry32
            : RegistryView.Registry64;

        // Falls back to the Wow6432Node key only when the Uninstall key cannot be opened in the
        // chosen view.
        RegistryKey? registryKey = RegistryKey
                                       .OpenBaseKey(RegistryHive.LocalMachine, view)
                                       .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
                                   ?? Registry
                                       .LocalMachine
                                       .OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");

        try
        {
            // Matches when any entry's DisplayName contains the name as a case-sensitive
            // substring. Entries without a string DisplayName are skipped. For example, "ESET"
            // matches "ESET Endpoint Security" but not "eset agent". Exceptions from opening
            // subkeys are not caught here.
            return registryKey?.GetSubKeyNames()
                .Select(keyName => registryKey.OpenSubKey(keyName))
                .Select(subKey => subKey?.GetValue("DisplayName") as string)
                .Any(displayName => displayName?.Contains(softwareName) ?? false) ?? false;
        }
        finally
        {
            // Disposes the parent key whether the search succeeds or throws.
            registryKey?.Dispose();
        }
    }
}
