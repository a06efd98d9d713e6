using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Services.LiveLink;

/// <summary>
/// A sync configuration as the platform sends it, keyed by its task id.
/// </summary>
public class LanvoTecSyncConfiguration : SyncConfiguration
{
    /// <summary>
    /// The platform's configuration carries no poll interval; a destination task asks the server
    /// for a new revision this often, besides the live link's signals.
    /// </summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(30);

    public LanvoTecSyncConfiguration(Guid taskId, SyncConfigurationDto dto)
    {
        TaskId = taskId;
        Name = dto.Name;
        Location = dto.Location;
        IsSource = dto.IsSource;
        Disabled = dto.Disabled;
        FileScanningOptions = dto.FileScanningOptions;
        SendDesktopNotification = dto.SendDesktopNotification;
        PollInterval = DefaultPollInterval;
        Filter = dto.Filter is { } filter ? new Filter { IncludeGlobs = filter.IncludeGlobs, ExcludeGlobs = filter.ExcludeGlobs } : null;
        TransferRules = dto.TransferRules is { } rules
            ? new TransferRules
            {
                EnableProviders = rules.EnableProviders, Providers = rules.Providers,
                BlockOnNoProviders = rules.BlockOnNoProviders, BlockOnUnknownProvider = rules.BlockOnUnknownProvider
            }
            : null;
        LocationWindowsShare = dto.LocationWindowsShare is { } share
            ? new WindowsShareLocation
            {
                ServerAddress = share.ServerAddress, ShareName = share.ShareName, Path = share.Path,
                SpecifyCredentials = share.SpecifyCredentials, Username = share.Username, Password = share.Password, Domain = share.Domain
            }
            : null;
    }
}
