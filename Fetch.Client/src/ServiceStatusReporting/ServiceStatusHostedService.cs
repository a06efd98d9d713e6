/*
 * A background service sends a status report to the platform every 30 seconds. Each iteration
 * builds the report from ServiceStatus and sends it through an IServiceStatusService resolved in a
 * new DI scope. A counter writes a summary log line on every second iteration, about once a
 * minute. A failed iteration is logged as a warning, and the loop waits 30 seconds and continues.
 * The delays are not given the stopping token, so a stop request is noticed only after the current
 * wait ends.
 */
using LanvoTec.Services.ServiceStatus;

namespace Fetch.Client.ServiceStatusReporting
{
    public class ServiceStatusHostedService : BackgroundService
    {
        private readonly IServiceProvider _services;
        private readonly ServiceStatus _serviceStatus;
        private readonly ILogger<ServiceStatusHostedService> _logger;

        private int _counter = 0;


        public ServiceStatusHostedService(IServiceProvider services, ServiceStatus serviceStatus, ILogger<ServiceStatusHostedService> logger)
        {
            _services = services;
            _serviceStatus = serviceStatus;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Incremented before reporting. The counter reaches 2 on the second iteration,
                    // which logs and resets it to 0.
                    _counter++;
                    await ReportServiceStatus(stoppingToken);
                    await Task.Delay(TimeSpan.FromSeconds(30));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Failed to send status report: {ErrorMessage}", ex.Message);
                    await Task.Delay(TimeSpan.FromSeconds(30));
                }
            }
        }

        private async Task ReportServiceStatus(CancellationToken cancellationToken)
        {
            // Building the report also prunes ServiceStatus's timestamps and hosts older than ten
            // minutes.
            var report = await _serviceStatus.GetServiceStatusReport();

            if (_counter >= 2)
            {
                _counter = 0;

                _logger.LogInformation("Status (last 10 min): Receiving: {isreceiving}, Received: {logsreceived}, Sent: {logssent}", 
                    report.Receiving, report.NumberOfLogLinesReceieved, report.NumberOfLogLinesSent);
            }

            // The scoped status service is resolved per report, and the scope is disposed after
            // sending.
            using var scope = _services.CreateScope();
            var platformClientService = scope.ServiceProvider.GetRequiredService<IServiceStatusService<ServiceStatusReport>>();
            await platformClientService.ReportServiceStatus(report, cancellationToken);
        }
    }

    /// <summary>
    /// Payload sent to the platform. The JsonPropertyName attributes give the System.Text.Json
    /// output spaced, readable labels. Receiving and Placeholder keep their default property names.
    /// </summary>
    public class ServiceStatusReport
    {
        [System.Text.Json.Serialization.JsonPropertyName("Has configuration")]
        public bool HasConfiguration { get; set; }

        public bool Receiving { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("Number of log lines received")]
        public long NumberOfLogLinesReceieved { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("Number of log lines sent")]
        public long NumberOfLogLinesSent { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("Log lines receieved")]
        public IEnumerable<string> LogLinesReceieved { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("Log lines sent")]
        public IEnumerable<string> LogLinesSent { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("Received from devices")]
        public IEnumerable<string> Hostnames { get; set; }

        /// <summary>
        /// A get-only property, still serialized by System.Text.Json with the constant value
        /// "Receiving".
        /// </summary>
        public string Placeholder => "Receiving";

        /// <summary>
        /// Collections start empty, so a report built without them serializes as empty arrays
        /// rather than nulls.
        /// </summary>
        public ServiceStatusReport()
        {
            LogLinesReceieved = [];
            LogLinesSent = [];
            Hostnames = [];
        }
    }
}
