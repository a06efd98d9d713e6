/*
 * Collects local log lines on request and uploads them to the client logging API in batches.
 * Handle gathers the lines through RetrieveLogHelper and builds one ClientLogs payload. It then
 * creates an authenticated HttpClient and groups the lines into batches of roughly 5 MB, each sent
 * by SendLogsToServer. That method gives each batch a 10-minute limit and posts it through
 * PostLogsWithRetry, which retries under a policy that treats 5xx responses and most exceptions as
 * transient. Failures inside the upload are logged, not rethrown.
 */
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Services.Authentication;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Messages;
using LanvoTec.Utils;
using LanvoTec.Services.ClientLoggingService.Dto; // ClientLogs
using MediatR;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Net.Http.Json; 

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers 
{
    public class LanvoTecRetrieveLogsHandler : INotificationHandler<LanvoTecRetrieveLogs>
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<LanvoTecRetrieveLogsHandler> _logger;
        private readonly IGarratoCloudService _garratoCloudService;
        private readonly IAuthService _authService;
        
        public LanvoTecRetrieveLogsHandler(
            IHttpClientFactory httpClient, 
            ILogger<LanvoTecRetrieveLogsHandler> logger,
            IGarratoCloudService garratoCloudService,
            IAuthService authService
        )
        {
            _httpClientFactory = httpClient;
            _logger = logger;
            _garratoCloudService = garratoCloudService;
            _authService = authService;
        }

        public async Task Handle(
            LanvoTecRetrieveLogs notification, CancellationToken cancellationToken)
        {
            // The notification is converted to RetrieveLogs because the helper methods take that
            // type.
            var retrieveLogsMessage = (RetrieveLogs)notification;
            
            _logger.LogInformation("Retrieving logs from {logsPath}", Path.Combine(Directory.GetCurrentDirectory(), Path.Combine("logs", "json")));
            var files = RetrieveLogHelper.GetFiles(retrieveLogsMessage);
            var lines = RetrieveLogHelper.GetLogs(retrieveLogsMessage, files);
            
            // The same ClientLogs object is reused for every batch; only LogLines is swapped
            // before each post.
            var data = new ClientLogs()
            {
                ServiceName = notification.ServiceName,
                Start = notification.Start,
                Length = notification.Length,
                LogLines = lines.ToList()
            };

            try
            {
                // An exception from the connection lookup or the token fetch ends the whole upload
                // through the outer catch, which logs it only as a warning.
                var publicClientsApiUrl = _garratoCloudService.GetConnectionInfo("http");
                var _httpClient = _httpClientFactory.CreateClient(nameof(LanvoTecRetrieveLogsHandler));
                _httpClient.BaseAddress = publicClientsApiUrl;

                var token = await _authService.GetClientToken();
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.ReferenceToken);  
                var retryPolicy = CreateRetryPolicy();
                
                // Size is estimated at two bytes per char, so the limit is reached after 2,500,000
                // characters; a 1,000-char line adds 2,000. The line that crosses the limit stays
                // in its batch, so a batch can go slightly over.
                const int byteLimit = 5000000;  // about 5MB per batch
                var currentByteCount = 0;
                var linesToSend = new List<string>();

                foreach (var line in lines)
                {
                    linesToSend.Add(line);

                    currentByteCount += line.Length * sizeof(char);   // UTF-16 encoding
                    
                    if (currentByteCount >= byteLimit)
                    {
                        // Cancellation is only checked when a batch is full, just before it is
                        // sent.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }
                        
                        await SendLogsToServer(data, _httpClient, retryPolicy, linesToSend, cancellationToken);
                        // The post has completed by this point, so clearing the list that
                        // data.LogLines points to does not change what was sent.
                        linesToSend.Clear();
                        currentByteCount = 0;
                    }
                }

                // Lines left under the limit when the loop ends form the final batch.
                if (linesToSend.Any())  // last batch
                {
                    await SendLogsToServer(data, _httpClient, retryPolicy, linesToSend, cancellationToken);
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("Failed to send logs to the server: {errorMessage}", e.Message);
            }

            
        }

        private async Task SendLogsToServer(ClientLogs data, HttpClient _httpClient, RetryPolicy<Exception> retryPolicy, List<string> linesToSend, CancellationToken cancellationToken)
        {
            try
            {
                // With a linked source, the batch is cancelled either by the caller's token or
                // after 10 minutes, and that limit covers all retries together.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                cts.CancelAfter(TimeSpan.FromMinutes(10));
                data.LogLines = linesToSend;
                _logger.LogInformation("Sending logs to server");
                var res = await PostLogsWithRetry(_httpClient, data, retryPolicy, cts.Token);

                // PostLogsWithRetry returns 4xx responses instead of throwing, so they become
                // exceptions here and are logged without a retry.
                res.EnsureSuccessStatusCode();
                _logger.LogInformation("Client logs successfully sent to server.");
            }
            catch (Exception e)
            {
                // Errors are caught per batch, so one failed batch does not stop later batches
                // from being sent.
                _logger.LogWarning("Failed to send logs to the server: {errorMessage}", e.Message);
            }
        }
        
        private static ValueTask<HttpResponseMessage> PostLogsWithRetry(
            HttpClient httpClient, 
            ClientLogs data, 
            RetryPolicy<Exception> retryPolicy,
            CancellationToken cancellationToken)
        {
            return retryPolicy.ExecuteAsync(async (token) => 
            {
                var response = await httpClient
                    .PostAsJsonAsync("api/dp-client-logging-public-api/v1/clientLogs/publish", data, token);

                // 5xx responses become HttpRequestException so the retry policy sees them as
                // transient and tries again; lower codes are returned as they are.
                if ((int) response.StatusCode >= 500)
                {
                    throw new HttpRequestException(
                        $"Server responded with {response.StatusCode} when sending logs.",
                        inner: null,
                        response.StatusCode);
                }

                return response;
            }, cancellationToken);
        }
        
        /// <summary>
        /// The policy allows up to 10 retries for any exception that IsTransientException accepts.
        /// </summary>
        public RetryPolicy<Exception> CreateRetryPolicy()
        {
            return new RetryPolicy<Exception>(
                "send client logs to server", 
                _logger,
                IsTransientException,
                maxRetries: 10
            );
        }
        
        private static bool IsTransientException(Exception ex)
        {
            // Every exception is retried except argument errors and cancellation.
            // TaskCanceledException derives from OperationCanceledException, so the 10-minute
            // timeout and caller cancellation are not retried.
            return ex is not (ArgumentException or OperationCanceledException);
        }
    }
}
