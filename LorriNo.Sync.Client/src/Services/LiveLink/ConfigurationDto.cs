/*
 * Holds the data shapes of a sync configuration, its filter globs, transfer rules and Windows
 * share location, with static Compare methods that test them for equality. Each type has two
 * overloads, one against another DTO and one against the matching configuration type, with the
 * same checks in both. SyncConfigurationDto.Compare checks its own fields and then hands the
 * nested parts to the other Compare methods, so a difference anywhere returns false. Glob and
 * provider arrays count as equal when their lengths match and no lhs element is missing from rhs,
 * so order is ignored.
 */
namespace LorriNo.Sync.Client.Services.LiveLink
{
    using System;

    using Common;

    using Stores.Domain;

    public class FilterDto
    {
        public string[] IncludeGlobs { get; set; } = Array.Empty<string>();

        public string[] ExcludeGlobs { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Both null is equal. If only one side is null its lengths read as null and differ from
        /// any array's length, but a null filter and one with both arrays null pass every check and
        /// compare as equal. Except is set-based: "a","a","b" against "a","b","b" gives length 3 on
        /// each side and nothing missing, so they are equal. Strings match case-sensitively.
        /// </summary>
        public static bool Compare(FilterDto lhs, FilterDto rhs)
        {
            if (lhs == null && rhs == null) return true;

            if (lhs?.IncludeGlobs?.Length != rhs?.IncludeGlobs?.Length) return false;

            if (lhs?.ExcludeGlobs?.Length != rhs?.ExcludeGlobs?.Length) return false;

            if (lhs?.IncludeGlobs?.Except(rhs?.IncludeGlobs)?.Any() == true) return false;

            if (lhs?.ExcludeGlobs?.Except(rhs?.ExcludeGlobs)?.Any() == true) return false;

            return true;
        }

        /// <summary>
        /// Same checks as the DTO overload, with the configuration Filter as the right side.
        /// </summary>
        public static bool Compare(FilterDto lhs, Filter rhs)
        {
            if (lhs == null && rhs == null) return true;

            if (lhs?.IncludeGlobs?.Length != rhs?.IncludeGlobs?.Length) return false;

            if (lhs?.ExcludeGlobs?.Length != rhs?.ExcludeGlobs?.Length) return false;

            if (lhs?.IncludeGlobs?.Except(rhs?.IncludeGlobs)?.Any() == true) return false;

            if (lhs?.ExcludeGlobs?.Except(rhs?.ExcludeGlobs)?.Any() == true) return false;

            return true;
        }
    }

    public class SyncConfigurationDto
    {
        public string Name { get; set; }

        public string Location { get; set; }

        public bool Disabled { get; set; }

        public bool IsSource { get; set; }

        public WindowsShareLocationDto LocationWindowsShare { get; set; }

        public FilterDto Filter { get; set; }

        public TransferRulesDto TransferRules { get; set; }

        public FileScanningOptions FileScanningOptions { get; set; }

        public bool SendDesktopNotification { get; set; } = false;

        /// <summary>
        /// ReferenceEquals covers the same instance and both null; exactly one null is unequal.
        /// FileScanningOptions is compared with != and the nested parts with their own Compare, so
        /// a null Filter on one side and a Filter with both glob arrays null on the other still
        /// compare as equal.
        /// </summary>
        public static bool Compare(SyncConfigurationDto lhs, SyncConfigurationDto rhs)
        {
            if (ReferenceEquals(lhs, rhs)) return true;

            if (lhs == null || rhs == null) return false;

            if (lhs.Name != rhs.Name) return false;

            if (lhs.Location != rhs.Location) return false;

            if (lhs.IsSource != rhs.IsSource) return false;

            if (lhs.Disabled != rhs.Disabled) return false;

            if (lhs.FileScanningOptions != rhs.FileScanningOptions) return false;

            if (lhs.SendDesktopNotification != rhs.SendDesktopNotification) return false;

            if (!WindowsShareLocationDto.Compare(lhs.LocationWindowsShare, rhs.LocationWindowsShare)) return false;

            if (!FilterDto.Compare(lhs.Filter, rhs.Filter)) return false;

            if (!TransferRulesDto.Compare(lhs.TransferRules, rhs.TransferRules)) return false;

            return true;
        }

        /// <summary>
        /// Applies the DTO-to-DTO checks to an ISyncConfiguration, with each nested part compared
        /// through the overload for its configuration type.
        /// </summary>
        public static bool Compare(SyncConfigurationDto lhs, ISyncConfiguration rhs)
        {
            if (ReferenceEquals(lhs, rhs)) return true;

            if (lhs == null || rhs == null) return false;

            if (lhs.Name != rhs.Name) return false;

            if (lhs.Location != rhs.Location) return false;

            if (lhs.IsSource != rhs.IsSource) return false;

            if (lhs.Disabled != rhs.Disabled) return false;

            if (lhs.FileScanningOptions != rhs.FileScanningOptions) return false;

            if (lhs.SendDesktopNotification != rhs.SendDesktopNotification) return false;

            if (!WindowsShareLocationDto.Compare(lhs.LocationWindowsShare, rhs.LocationWindowsShare)) return false;

            if (!FilterDto.Compare(lhs.Filter, rhs.Filter)) return false;

            if (!TransferRulesDto.Compare(lhs.TransferRules, rhs.TransferRules)) return false;

            return true;
        }
    }

    public class TransferRulesDto
    {
        public bool EnableProviders { get; set; }

        public Guid[] Providers { get; set; } = Array.Empty<Guid>();

        public bool BlockOnNoProviders { get; set; }

        public bool BlockOnUnknownProvider { get; set; }

        /// <summary>
        /// Providers is read without null-conditional access, so both arrays are expected to be
        /// set; the initializer gives an empty array. Order is ignored: A,B against B,A has equal
        /// length and both IDs occur in rhs, so they compare as equal.
        /// </summary>
        public static bool Compare(TransferRulesDto lhs, TransferRulesDto rhs)
        {
            if (ReferenceEquals(lhs, rhs)) return true;
            if (lhs == null || rhs == null) return false;
            if (lhs.EnableProviders != rhs.EnableProviders) return false;
            if (lhs.BlockOnNoProviders != rhs.BlockOnNoProviders) return false;
            if (lhs.BlockOnUnknownProvider != rhs.BlockOnUnknownProvider) return false;
            if (lhs.Providers.Length != rhs.Providers.Length) return false;
            if (lhs.Providers.Except(rhs.Providers).Any()) return false;
            return true;
        }

        /// <summary>
        /// Same rules as the DTO overload, against the configuration's TransferRules.
        /// </summary>
        public static bool Compare(TransferRulesDto lhs, TransferRules rhs)
        {
            if (ReferenceEquals(lhs, rhs)) return true;
            if (lhs == null || rhs == null) return false;
            if (lhs.EnableProviders != rhs.EnableProviders) return false;
            if (lhs.BlockOnNoProviders != rhs.BlockOnNoProviders) return false;
            if (lhs.BlockOnUnknownProvider != rhs.BlockOnUnknownProvider) return false;
            if (lhs.Providers.Length != rhs.Providers.Length) return false;
            if (lhs.Providers.Except(rhs.Providers).Any()) return false;
            return true;
        }
    }

    public class WindowsShareLocationDto
    {
        public string ServerAddress { get; set; }

        public string ShareName { get; set; }

        public string Path { get; set; }

        public bool SpecifyCredentials { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string Domain { get; set; }

        /// <summary>
        /// Every field, Password included, must match with ordinal string equality, so server
        /// addresses that differ only in letter case count as different.
        /// </summary>
        public static bool Compare(WindowsShareLocationDto lhs, WindowsShareLocationDto rhs)
        {
            if (ReferenceEquals(lhs, rhs)) return true;
            if (lhs == null || rhs == null) return false;
            if (lhs.ServerAddress != rhs.ServerAddress) return false;
            if (lhs.ShareName != rhs.ShareName) return false;
            if (lhs.Path != rhs.Path) return false;
            if (lhs.SpecifyCredentials != rhs.SpecifyCredentials) return false;
            if (lhs.Username != rhs.Username) return false;
            if (lhs.Password != rhs.Password) return false;
            if (lhs.Domain != rhs.Domain) return false;
            return true;
        }

        public static bool Compare(WindowsShareLocationDto lhs, WindowsShareLocation rhs)
        {
            if (ReferenceEquals(lhs, rhs)) return true;
            if (lhs == null || rhs == null) return false;
            if (lhs.ServerAddress != rhs.ServerAddress) return false;
            if (lhs.ShareName != rhs.ShareName) return false;
            if (lhs.Path != rhs.Path) return false;
            if (lhs.SpecifyCredentials != rhs.SpecifyCredentials) return false;
            if (lhs.Username != rhs.Username) return false;
            if (lhs.Password != rhs.Password) return false;
            if (lhs.Domain != rhs.Domain) return false;
            return true;
        }
    }
}
