namespace LorriNo.Sync.Client.Common;

public static class Utils
{
    /// <summary>
    /// The task's folder as its file system helper names it: the path inside the share for a
    /// Windows share location, else the location itself.
    /// </summary>
    public static string FullPath(this ISyncConfiguration configuration) =>
        configuration.LocationWindowsShare is { } share ? share.Path ?? string.Empty : configuration.Location;
}
