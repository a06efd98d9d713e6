/*
 * Lets code written against Microsoft.Extensions.Logging log through an Akka logging adapter. Each
 * call is checked against the adapter's enabled flags, formatted with the caller's formatter, and
 * forwarded to the Akka level that matches its severity. Scopes are not supported.
 */
using Akka.Event;
using Microsoft.Extensions.Logging;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace LorriNo.Sync.Client.Actors;

public class LoggingAdapterToILoggerAdapter : ILogger
{
    private readonly ILoggingAdapter _loggingAdapter;

    public LoggingAdapterToILoggerAdapter(ILoggingAdapter loggingAdapter)
    {
        _loggingAdapter = loggingAdapter;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
        Exception exception, Func<TState, Exception, string> formatter)
    {
        // Checking first means the formatter never runs for messages the adapter would drop.
        if (!IsEnabled(logLevel))
            return;

        var message = formatter(state, exception);

        switch (logLevel)
        {
            // Akka has no trace level, so Trace folds into Debug: a Trace call is written through
            // Debug, and only when IsDebugEnabled is true.
            case LogLevel.Trace or LogLevel.Debug:
                if (exception != null)
                    _loggingAdapter.Debug(exception, $"{message}");
                else
                    _loggingAdapter.Debug($"{message}");
                break;

            case LogLevel.Information:
                if (exception != null)
                    _loggingAdapter.Info(exception, $"{message}");
                else
                    _loggingAdapter.Info($"{message}");
                break;

            case LogLevel.Warning:
                if (exception != null)
                    _loggingAdapter.Warning(exception, $"{message}");
                else
                    _loggingAdapter.Warning($"{message}");
                break;

            // Critical has no Akka counterpart and is logged as Error.
            case LogLevel.Error or LogLevel.Critical:
                if (exception != null)
                    _loggingAdapter.Error(exception, $"{message}");
                else
                    _loggingAdapter.Error($"{message}");
                break;
        }
    }

    /// <summary>
    /// Uses the same level mapping as Log. LogLevel.None and any unlisted value report disabled, so
    /// Log drops them.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) =>
        logLevel switch
        {
            LogLevel.Trace => _loggingAdapter.IsDebugEnabled,
            LogLevel.Debug => _loggingAdapter.IsDebugEnabled,
            LogLevel.Information => _loggingAdapter.IsInfoEnabled,
            LogLevel.Warning => _loggingAdapter.IsWarningEnabled,
            LogLevel.Error => _loggingAdapter.IsErrorEnabled,
            LogLevel.Critical => _loggingAdapter.IsErrorEnabled,
            _ => false
        };

    /// <summary>
    /// Returns null, so scope state is never attached to any message.
    /// </summary>
    public IDisposable BeginScope<TState>(TState state) => null!;
}
