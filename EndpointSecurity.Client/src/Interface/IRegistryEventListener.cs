/*
 * Reads an installation key and version, and checks whether named software is installed.
 */
namespace EndpointSecurity.Client.Interface;

public interface IRegistryEventListener
{
    (Guid installationKey, string Version) GetEsetInformation();
    bool IsSoftwareInstalled(string softwareName);
}
