/*
 * Builds Polly retry policies: an endless retry with capped back-off and logging for server
 * communication, and a short fixed retry for file operations.
 */
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using System.ComponentModel.DataAnnotations;

namespace LorriNo.Sync.Client.Infrastructure;

public static class PolicyFactory
{
    public static AsyncRetryPolicy CreateRetryForeverRetryPolicy(ILogger logger)
    {
        // ArgumentException and its subclasses are not retried and reach the caller at once.
        return Policy
            .Handle<Exception>(ex => ex is not ArgumentException)
            .WaitAndRetryForeverAsync(
                counter =>
                {
                    // The wait grows one second per attempt and caps at ten: attempt 3 waits 3 s,
                    // attempt 15 waits 10 s.
                    var seconds = counter > 10 ? 10 : counter;
                    return TimeSpan.FromSeconds(seconds);
                }, (exception, timespan) =>
                {
                    logger.LogError(exception, $"Error: {exception.Message} when trying to communicate with the sync server. Sleeping {timespan.TotalSeconds} seconds before retrying.");
                });
    }

    /// <summary>
    /// Two retries one second apart, so an operation runs at most three times.
    /// </summary>
    public static AsyncRetryPolicy CreateFileRetryPolicy()
    {
        return Policy
            .Handle<Exception>()
            .WaitAndRetryAsync(2, t => TimeSpan.FromSeconds(1));
    }
}
