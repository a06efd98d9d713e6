using System.Text.Json;
using LanvoTec.Messages;

namespace LanvoTec.Utils
{
    /// <summary>
    /// Reads a service's own JSON log files (one event per line with an "@t" timestamp, under
    /// {current directory}/logs/json) for the window a RetrieveLogs request names.
    /// </summary>
    public static class RetrieveLogHelper
    {
        public static IEnumerable<string> GetFiles(RetrieveLogs request)
        {
            var folder = Path.Combine(Directory.GetCurrentDirectory(), "logs", "json");
            if (!Directory.Exists(folder))
            {
                return Enumerable.Empty<string>();
            }

            // A file last written before the window starts holds nothing from it.
            var start = ToUtc(request.Start);
            return new DirectoryInfo(folder).EnumerateFiles()
                .Where(file => file.LastWriteTimeUtc >= start)
                .OrderBy(file => file.LastWriteTimeUtc)
                .Select(file => file.FullName)
                .ToList();
        }

        public static IEnumerable<string> GetLogs(RetrieveLogs request, IEnumerable<string> files)
        {
            var start = ToUtc(request.Start);
            var end = start + request.Length;
            var lines = new List<string>();

            foreach (var file in files)
            {
                // The logger still holds the newest file open for writing.
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    var timestamp = GetTimestamp(line);
                    if (timestamp >= start && timestamp < end)
                    {
                        lines.Add(line);
                    }
                }
            }

            return lines;
        }

        private static DateTime? GetTimestamp(string line)
        {
            try
            {
                using var document = JsonDocument.Parse(line);
                return document.RootElement.TryGetProperty("@t", out var timestamp)
                    ? timestamp.GetDateTimeOffset().UtcDateTime
                    : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static DateTime ToUtc(DateTime value) => value.Kind == DateTimeKind.Local
            ? value.ToUniversalTime()
            : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }
}
