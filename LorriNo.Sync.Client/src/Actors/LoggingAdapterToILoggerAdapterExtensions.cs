/*
 * Gives an Akka logging adapter an ILogger face, creating a new wrapper on each call.
 */
using Akka.Event;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Actors;

public static class LoggingAdapterToILoggerAdapterExtensions
{
    public static ILogger ToILogger(this ILoggingAdapter loggingAdapter) =>
        new LoggingAdapterToILoggerAdapter(loggingAdapter);
}
