/*
 * Gives the current thread a copy of the invariant culture, cloned because the original is
 * read-only, with year/month/day dates and 24-hour times for date-time text formatted there.
 */
using System.Globalization;
using System.Threading;

namespace LorriNo.Sync.Client.Services.BlobStoreCleanup;

internal static class CultureHelper
{
    public static void SetInvariantDateTimeCulture()
    {
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.DateTimeFormat.ShortDatePattern = "yyyy/MM/dd";
        culture.DateTimeFormat.LongTimePattern = "HH:mm:ss";
        culture.DateTimeFormat.FullDateTimePattern = "yyyy/MM/dd HH:mm:ss";

        Thread.CurrentThread.CurrentCulture = culture;
    }
}
