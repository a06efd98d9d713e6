using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Common;

/// <summary>
/// One sync task as configured in the platform.
/// </summary>
public interface ISyncConfiguration : IEquatable<ISyncConfiguration>
{
    Guid TaskId { get; }
    string Name { get; }
    string Location { get; }
    WindowsShareLocation LocationWindowsShare { get; }
    Filter Filter { get; }
    TransferRules TransferRules { get; }
    FileScanningOptions FileScanningOptions { get; }
    bool IsSource { get; }
    bool Disabled { get; }
    bool SendDesktopNotification { get; }
    TimeSpan PollInterval { get; }
}
