/*
 * Runs a background loop that, every five seconds, asks IErrorService to report task errors and
 * then error files. Each pass resolves the service from a new dependency-injection scope, so
 * scoped dependencies are created and disposed per pass. Any exception from either report call is
 * logged and swallowed, so one failed pass does not stop later ones.
 */
using System.Threading;
using Microsoft.Extensions.Hosting;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace LorriNo.Move.Client.Services.ErrorService;

public class ErrorReporterService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ErrorReporterService> _logger;
    private readonly TimeSpan _errorReportInterval;

    public ErrorReporterService(IServiceProvider services, ILogger<ErrorReporterService> logger)
    {
        _serviceProvider = services;
        _logger = logger;
        _errorReportInterval = TimeSpan.FromSeconds(5);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Starting error reporter service");
        while (!stoppingToken.IsCancellationRequested)
        {
            // The scope is disposed at the end of each loop iteration, after the delay, so every
            // pass gets fresh scoped services.
            using var scope = _serviceProvider.CreateScope();
            var errorService = scope.ServiceProvider.GetRequiredService<IErrorService>();
            try
            {
                await errorService.ReportTaskErrors(stoppingToken);
                await errorService.ReportErrorFiles(stoppingToken);
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the exception object, so the stack trace is not
                // recorded.
                _logger.LogError("Failed to report errors: " + ex.Message);
            }
            finally
            {
                // The delay sits in finally so a failing pass still waits before retrying instead
                // of spinning. On shutdown the cancelled token makes the delay throw, and that
                // exception ends ExecuteAsync.
                await Task.Delay(_errorReportInterval, stoppingToken);
            }
        }
    }
}
