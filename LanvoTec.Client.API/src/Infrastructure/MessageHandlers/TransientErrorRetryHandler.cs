/*
 * HTTP delegating handler that retries requests failing with a transient status or exception. Each
 * attempt sends the request down the pipeline. A 408, 429 or 5xx response is disposed and turned
 * into an HttpRequestException, so the RetryPolicy, limited to maxRetries (default 2), can retry
 * it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Utils;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers
{
    public class TransientErrorRetryHandler : DelegatingHandler
    {
        private readonly RetryPolicy<Exception> _retryPolicy;

        public TransientErrorRetryHandler(ILogger<TransientErrorRetryHandler> logger, int maxRetries = 2)
        {
            _retryPolicy = new RetryPolicy<Exception>(
                "HTTP request",
                logger,
                IsTransientException,
                maxRetries
            );
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await _retryPolicy.ExecuteAsync(async (token) => 
            {
                var result = await base.SendAsync(request, token);

                // Other failure codes, such as 404, are returned to the caller without a retry.
                if (!result.IsSuccessStatusCode && IsTransientStatusCode(result.StatusCode))
                {
                    var statusCode = result.StatusCode;
                    // The response is disposed before throwing because it is dropped and never
                    // reaches the caller.
                    result.Dispose();
                    throw new HttpRequestException(
                        $"Received transient status code {statusCode}.",
                        inner: null,
                        statusCode);
                }

                return result;
            }, cancellationToken);

            return response;
        }

        private static bool IsTransientException(Exception ex)
        {
            // TaskCanceledException is not in this list, so timeouts and cancellations are not
            // retried.
            return ex is HttpRequestException or TimeoutException or IOException;
        }

        private static bool IsTransientStatusCode(HttpStatusCode statusCode)
        {
            // Example: 503 gives true through the 5xx rule, while 404 gives false.
            return statusCode switch
            {
                HttpStatusCode.RequestTimeout => true,
                HttpStatusCode.TooManyRequests => true,
                _ => (int)statusCode >= 500
            };
        }
    }
}
