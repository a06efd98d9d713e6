namespace LorriNo.Sync.Client.Options;

/// <summary>
/// How files on a Windows share location are reached.
/// </summary>
public enum RemoteFileStoreType
{
    NetworkShare,
    Samba
}
