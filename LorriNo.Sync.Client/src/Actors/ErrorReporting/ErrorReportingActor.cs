using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Services.TrafficReporting;

namespace LorriNo.Sync.Client.Actors.ErrorReporting;

/// <summary>
/// Passes the task actors' error reports to the error report service one at a time, in the order
/// they arrive; a report that fails is logged and dropped.
/// </summary>
public sealed class ErrorReportingActor : ReceiveActor
{
    private readonly ILoggingAdapter _log = Context.GetLogger();
    private readonly IErrorReportService _errorReportService;

    public ErrorReportingActor(IErrorReportService errorReportService)
    {
        _errorReportService = errorReportService;

        ReceiveAsync<ErrorReportingMessages.ReportErrorFiles>(message => Report(message.TaskId,
            () => _errorReportService.ReportErrorFiles(message.TaskId, message.ErrorFiles, message.IsSource, CancellationToken.None)));
        ReceiveAsync<ErrorReportingMessages.ReportResolvedErrorFiles>(message => Report(message.TaskId,
            () => _errorReportService.ReportResolvedErrorFiles(message.TaskId, message.ErrorFiles, message.IsSource, CancellationToken.None)));
        ReceiveAsync<ErrorReportingMessages.ReportTaskError>(message => Report(message.TaskId,
            () => _errorReportService.ReportTaskError(message.TaskId, message.IsSource, message.ErrorCode, message.ErrorType,
                message.ErrorMessage, message.FullErrorMessage)));
        ReceiveAsync<ErrorReportingMessages.ReportTaskResolved>(message => Report(message.TaskId,
            () => _errorReportService.ReportTaskResolved(message.TaskId, message.IsSource)));
        ReceiveAsync<ErrorReportingMessages.RemoveErrorsForDeletedTasks>(message => Report(Guid.Empty,
            () => _errorReportService.RemoveErrorsForDeletedTasks(message.ExistingTaskIds, CancellationToken.None)));
    }

    private async Task Report(Guid taskId, Func<Task> report)
    {
        try
        {
            await report();
        }
        catch (Exception e)
        {
            _log.Error(e, "Error report for task {TaskId} failed", taskId);
        }
    }
}
