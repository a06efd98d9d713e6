using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Common;

/// <summary>
/// A sync task configuration compared by value: glob and provider lists as sets, the share
/// location field by field.
/// </summary>
public class SyncConfiguration : ISyncConfiguration
{
    public Guid TaskId { get; init; }
    public string Name { get; init; }
    public string Location { get; init; }
    public WindowsShareLocation LocationWindowsShare { get; init; }
    public Filter Filter { get; init; }
    public TransferRules TransferRules { get; init; }
    public FileScanningOptions FileScanningOptions { get; init; }
    public bool IsSource { get; init; }
    public bool Disabled { get; init; }
    public bool SendDesktopNotification { get; init; }
    public TimeSpan PollInterval { get; init; }

    public bool Equals(ISyncConfiguration other) =>
        other != null && TaskId == other.TaskId && Name == other.Name && Location == other.Location
        && IsSource == other.IsSource && Disabled == other.Disabled && FileScanningOptions == other.FileScanningOptions
        && SendDesktopNotification == other.SendDesktopNotification && PollInterval == other.PollInterval
        && SameLocation(LocationWindowsShare, other.LocationWindowsShare)
        && (Filter == other.Filter || Filter != null && other.Filter != null
            && SameSet(Filter.IncludeGlobs, other.Filter.IncludeGlobs) && SameSet(Filter.ExcludeGlobs, other.Filter.ExcludeGlobs))
        && (TransferRules == other.TransferRules || TransferRules != null && other.TransferRules != null
            && TransferRules.EnableProviders == other.TransferRules.EnableProviders
            && TransferRules.BlockOnNoProviders == other.TransferRules.BlockOnNoProviders
            && TransferRules.BlockOnUnknownProvider == other.TransferRules.BlockOnUnknownProvider
            && SameSet(TransferRules.Providers, other.TransferRules.Providers));

    public override bool Equals(object obj) => obj is ISyncConfiguration other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(TaskId, Name, Location, IsSource, Disabled);

    private static bool SameSet<T>(T[] lhs, T[] rhs) => (lhs ?? []).ToHashSet().SetEquals(rhs ?? []);

    private static bool SameLocation(WindowsShareLocation lhs, WindowsShareLocation rhs) =>
        lhs == rhs || lhs != null && rhs != null && lhs.ServerAddress == rhs.ServerAddress && lhs.ShareName == rhs.ShareName
        && lhs.Path == rhs.Path && lhs.SpecifyCredentials == rhs.SpecifyCredentials && lhs.Username == rhs.Username
        && lhs.Password == rhs.Password && lhs.Domain == rhs.Domain;
}
