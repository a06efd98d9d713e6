/*
 * Posts sync reports as JSON to the platform's public sync web service: a download-complete
 * report, file errors and task errors. Every call fetches the http server address and an API token
 * from the platform client service, sets the request path, and sends a bearer-authenticated POST
 * through the named HttpClient. ReportDownloadComplete turns both HTTP failures and exceptions
 * into error Results. The other two methods map only the status code to a ReportTaskErrorResult
 * and let exceptions propagate to the caller.
 */
using LorriNo.Sync.Rest.v2;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Threading;
using System.Net.Http.Headers;

namespace LorriNo.Sync.Client.Services.ReportService
{
    /// <summary>
    /// Request body for the task-error endpoint, holding the side (source or destination) and that
    /// side's task errors.
    /// </summary>
    public class TaskErrorDto
    {
        /// <summary>
        /// True if report to source, otherwise false
        /// </summary>
        public bool IsSource { get; set; }

        /// <summary>
        /// Array of errors for specific task on source or destination
        /// </summary>
        public IEnumerable<V2DtoErrorTask> Errors { get; set; }
    }

    /// <summary>
    /// One task's error entry, keyed by the task's computed configuration id.
    /// </summary>
    public class V2DtoErrorTask
    {
        public Guid ConfigComputedId { get; set; }

        public bool Error { get; set; }

        public TaskErrorCode ErrorCode { get; set; }

        public string ErrorText { get; set; }
    }

    /// <summary>
    /// One file's error entry, sent in a batch to the source or destination file-error endpoint.
    /// </summary>
    public class ErrorFileDto
    {
        public Guid ConfigComputedId { get; set; }
        public string Name { get; set; }
        public string FullPath { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public DateTime ModTime { get; set; }
        public bool Error { get; set; }
        public FileErrorCode ErrorCode { get; set; }
        public string ErrorText { get; set; }
    }

    public class RestReportService : IReportService
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILanvoTecClientService _lanvoTecClientService;
        private readonly ILogger<RestReportService> _logger;

        public RestReportService(
            IHttpClientFactory httpClientFactory,
            ILanvoTecClientService lanvoTecClientService,
            ILogger<RestReportService> logger)
        {
            _httpClientFactory = httpClientFactory;
            _lanvoTecClientService = lanvoTecClientService;
            _logger = logger;
        }

        /// <summary>
        /// Never throws. A failure of any kind comes back as an error Result, and success returns a
        /// result with Succeeded set to true.
        /// </summary>
        public async Task<ReportDownloadCompleteResult> ReportDownloadComplete(
            Guid taskId,
            long revisionNo,
            IEnumerable<FileEntryException> exceptions)
        {
            try
            {
                var serverAddressHttp = await _lanvoTecClientService.GetServerAddress("http");
                var urlBuilder = new UriBuilder(serverAddressHttp);
                urlBuilder.Path = "/api/dr-sync-public-ws/v2/download/complete-report";

                var api_token = await _lanvoTecClientService.GetToken();
                var dto = new DownloadCompleteReportRequestDto
                {
                    TaskId = taskId,
                    Revision = revisionNo,
                    Errors = ErrorDetailsMapper.ToDtos(exceptions),
                    ClientTimeUtc = DateTime.UtcNow
                };

                
                // The bearer header is set on the client instance returned by the factory, before
                // the POST.
                var client = _httpClientFactory.CreateClient("dr-sync-public-ws");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", api_token);

                var response = await client.PostAsJsonAsync(urlBuilder.Uri, dto);
                // A non-success status yields an error with an empty message; the status code is
                // not passed on.
                if (!response.IsSuccessStatusCode)
                    return Result<ReportDownloadCompleteResult>.CreateError("");

                return new ReportDownloadCompleteResult(true);
            }
            catch (HttpRequestException hre)
            {
                // Appends the inner exception's message, if there is one, to the outer message.
                return Result<ReportDownloadCompleteResult>.CreateError(hre.Message + " " + hre.InnerException?.Message);
            }
            catch (Exception ex)
            {
                return Result<ReportDownloadCompleteResult>.CreateError(ex.Message);
            }
        }


        /// <summary>
        /// Non-success statuses return false, but exceptions from the address lookup, the token
        /// lookup or the POST are not caught here.
        /// </summary>
        public async Task<ReportTaskErrorResult> ReportFileErrors(
            IEnumerable<ErrorFileDto> taskErrorsDto,
            bool isSource,
            CancellationToken cancellationToken)
        {

            var serverAddressHttp = await _lanvoTecClientService.GetServerAddress("http");
            var urlBuilder = new UriBuilder(serverAddressHttp);
            // isSource chooses the endpoint, for example source-file-errors when true and
            // destination-file-errors when false.
            urlBuilder.Path = $"/api/dr-sync-public-ws/v2/sync/report/{(isSource ? "source-file-errors" : "destination-file-errors")}";
            var api_token = await _lanvoTecClientService.GetToken();

            var client = _httpClientFactory.CreateClient("dr-sync-public-ws");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", api_token);

            // Only the POST receives the cancellation token; the address and token lookups above
            // run without it.
            var response = await client.PostAsJsonAsync(urlBuilder.Uri, taskErrorsDto, cancellationToken);

            if (!response.IsSuccessStatusCode)
                return new ReportTaskErrorResult(false);

            return new ReportTaskErrorResult(true);


        }

        /// <summary>
        /// Posts to one fixed task-error path; which side the errors belong to travels in the body.
        /// </summary>
        public async Task<ReportTaskErrorResult> ReportTaskError(TaskErrorDto taskError,
            bool isSource, CancellationToken cancellationToken)
        {
            var serverAddressHttp = await _lanvoTecClientService.GetServerAddress("http");
            var urlBuilder = new UriBuilder(serverAddressHttp);
            urlBuilder.Path = "/api/dr-sync-public-ws/v2/sync/report/task-error";
            var api_token = await _lanvoTecClientService.GetToken();

            var client = _httpClientFactory.CreateClient("dr-sync-public-ws");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", api_token);

            var response = await client.PostAsJsonAsync(urlBuilder.Uri, taskError, cancellationToken);

            if (!response.IsSuccessStatusCode)
                return new ReportTaskErrorResult(false);

            return new ReportTaskErrorResult(true);

        }
    }


    /// <summary>
    /// Success flag returned by the file-error and task-error reports.
    /// </summary>
    public record ReportTaskErrorResult(bool IsSuccess);

}
