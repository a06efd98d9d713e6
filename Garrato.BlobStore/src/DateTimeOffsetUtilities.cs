using System.Globalization;

namespace Garrato.BlobStore;

public static class DateTimeOffsetUtilities
{
    /// <summary>
    /// Parses a time stored as SQLite text; a value without an offset is taken as UTC.
    /// </summary>
    public static DateTimeOffset Parse(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
}
