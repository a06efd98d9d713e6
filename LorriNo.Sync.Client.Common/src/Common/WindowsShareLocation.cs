using LanvoTec.IO.FileSystem.Samba;

namespace LorriNo.Sync.Client.Common;

/// <summary>
/// A task location on a Windows share; Path is the folder within the share.
/// </summary>
public class WindowsShareLocation : NetworkConfiguration
{
    public string Path { get; set; }
}
