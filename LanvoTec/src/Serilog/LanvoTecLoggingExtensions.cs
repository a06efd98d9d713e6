using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Compact;

namespace LanvoTec.Serilog
{
    public static class LanvoTecLoggingExtensions
    {
        public static IHostBuilder UseLanvoTecLogging(this IHostBuilder hostBuilder, Action<LanvoTecLoggingOptions> configure)
        {
            return hostBuilder.UseLanvoTecLogging(new LoggingLevelSwitch(LogEventLevel.Information), configure);
        }

        /// <summary>
        /// Replaces the host's logging with Serilog (also as the static Log.Logger), at the level of
        /// levelSwitch, writing to the file, JSON file and console the options enable.
        /// </summary>
        public static IHostBuilder UseLanvoTecLogging(this IHostBuilder hostBuilder, LoggingLevelSwitch levelSwitch, Action<LanvoTecLoggingOptions> configure)
        {
            var options = new LanvoTecLoggingOptions();
            configure(options);

            return hostBuilder.UseSerilog((context, services, config) =>
            {
                config.MinimumLevel.ControlledBy(levelSwitch)
                    .Enrich.FromLogContext()
                    .Enrich.With(new RemovePropertiesEnricher(options.PropertiesToRemove));

                foreach (var (ns, level) in options.NamespaceFilters)
                {
                    config.MinimumLevel.Override(ns, level);
                }

                if (options.FileLoggingEnabled)
                {
                    config.WriteTo.File(options.FileLoggingFormat, outputTemplate: options.FileTemplate,
                        rollingInterval: RollingInterval.Day, retainedFileCountLimit: options.FileLoggingRetainDays);
                }

                if (options.JsonFileLoggingEnabled)
                {
                    config.WriteTo.File(new CompactJsonFormatter(), options.JsonFileLoggingFormat,
                        rollingInterval: RollingInterval.Day, retainedFileCountLimit: options.FileLoggingRetainDays);
                }

                if (options.ConsoleLogEnabled)
                {
                    config.WriteTo.Console(outputTemplate: options.ConsoleTemplate);
                }
            });
        }

        private class RemovePropertiesEnricher : ILogEventEnricher
        {
            private readonly string[] _properties;

            public RemovePropertiesEnricher(string[] properties)
            {
                _properties = properties ?? Array.Empty<string>();
            }

            public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
            {
                foreach (var property in _properties)
                {
                    logEvent.RemovePropertyIfPresent(property);
                }
            }
        }
    }
}
