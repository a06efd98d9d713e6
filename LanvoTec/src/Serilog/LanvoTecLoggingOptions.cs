using Serilog.Events;

namespace LanvoTec.Serilog
{
    public class LanvoTecLoggingOptions
    {
        /// <summary>
        /// A rolling file per day; the date is put before the extension of FileLoggingFormat.
        /// </summary>
        public bool FileLoggingEnabled { get; set; }
        public string FileLoggingFormat { get; set; } = Path.Combine("logs", "log-.log");
        public int FileLoggingRetainDays { get; set; } = 31;
        public string FileTemplate { get; set; } = "{Timestamp:u} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

        /// <summary>
        /// One compact JSON event per line, the form the logs are sent to the server in.
        /// </summary>
        public bool JsonFileLoggingEnabled { get; set; }
        public string JsonFileLoggingFormat { get; set; } = Path.Combine("logs", "json", "log-.log");

        public bool ConsoleLogEnabled { get; set; }
        public string ConsoleTemplate { get; set; } = "{Timestamp:HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

        public string[] PropertiesToRemove { get; set; } = Array.Empty<string>();

        /// <summary>
        /// The lowest level logged from a namespace and the namespaces below it.
        /// </summary>
        public Dictionary<string, LogEventLevel> NamespaceFilters { get; } = new()
        {
            { "Microsoft", LogEventLevel.Warning },
            { "System", LogEventLevel.Warning }
        };
    }
}
