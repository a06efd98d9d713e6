/*
 * Builds Polly async retry policies: an endless retry with capped backoff for server
 * communication, a short fixed-delay retry for file work, and a bounded backoff retry for file
 * moves. Callers run their operations through the returned policy; two of the policies log each
 * failure before sleeping.
 */
using System;
using System.IO;
using LorriNo.Move.Client.Exceptions;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace LorriNo.Move.Client.Infrastructure.Policies;

public static class PolicyFactory
{
    public static AsyncRetryPolicy CreateRetryForeverRetryPolicy(ILogger logger)
    {
        return Policy
            .Handle<Exception>(ex => ex is not LorriNoMoveHttpException
                                     and not ArgumentException
                                     {
                                         Message: "The requested package does not exist"
                                     })
            .WaitAndRetryForeverAsync(
                counter => TimeSpan.FromSeconds(counter > 10 ? 10 : counter),
                (exception, timespan) =>
                {
                    logger.LogError(exception,
                        $"Error: {exception.Message} when trying to communicate with the move server. Sleeping {timespan.TotalSeconds} seconds before retrying.")
                    ;
                });
    }

    public static AsyncRetryPolicy CreateFileRetryPolicy()
    {
        return Policy
            .Handle<Exception>()
            .WaitAndRetryAsync(2, t => TimeSpan.FromSeconds(1));
    }

    public static AsyncRetryPolicy CreateFileMoveRetryPolicy(ILogger logger)
    {
        return Policy
            .Handle<Exception>(ex => ex is not (FileNotFoundException or DirectoryNotFoundException))
            .WaitAndRetryAsync(
                5,
                counter => TimeSpan.FromSeconds(counter),
                (exception, timespan) =>
                {
                    logger.LogWarning(exception,
                        "Retrying file move after {Seconds}s; Error: {Error}",
                        timespan.TotalSeconds,
                        exception.Message);
                });
    }
}
