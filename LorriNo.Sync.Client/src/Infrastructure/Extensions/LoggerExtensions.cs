/*
 * Writes at most one message per interval, with one static timestamp shared by every logger, level
 * and message, so any call within the window is dropped.
 */
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Infrastructure.Extensions;

/// <summary>
/// A collection of extension methods for <see cref="ILogger"/>.
/// </summary>
public static class LoggerExtensions
{
    private static readonly TimeSpan _defaultInterval = TimeSpan.FromSeconds(5);
    private static DateTime _lastLogTime = DateTime.MinValue;

    public static void LogThrottled(
        this ILogger logger,
        LogLevel level,
        string message,
        TimeSpan interval = default)
    {
        // TimeSpan.Zero equals default, so passing zero also gets the five-second interval.
        if (interval == default)
        {
            interval = _defaultInterval;
        }

        var now = DateTime.UtcNow;

        // With a 5s interval and a write at 10:00:00, a call at 10:00:03 is dropped.
        if (now - _lastLogTime < interval)
        {
            return;
        }

        logger.Log(level, message);
        // Only writes move the timestamp, so dropped calls don't extend the window.
        _lastLogTime = now;
    }
}
