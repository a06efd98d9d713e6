namespace LorriNo.Sync.Client.Services.ReportService;

public interface IReportService
{
    Task<ReportDownloadCompleteResult> ReportDownloadComplete(Guid taskId, long revisionNo, IEnumerable<FileEntryException> exceptions);

    Task<ReportTaskErrorResult> ReportFileErrors(IEnumerable<ErrorFileDto> taskErrorsDto, bool isSource, CancellationToken cancellationToken);

    Task<ReportTaskErrorResult> ReportTaskError(TaskErrorDto taskError, bool isSource, CancellationToken cancellationToken);
}
