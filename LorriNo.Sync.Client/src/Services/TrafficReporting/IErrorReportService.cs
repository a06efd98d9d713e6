using LorriNo.Sync.Client.Services.ReportService;
using LorriNo.Sync.Client.Services.Revision;
using LorriNo.Sync.Client.Stores.Domain;
using LorriNo.Sync.Rest.v2;

namespace LorriNo.Sync.Client.Services.TrafficReporting;

public interface IErrorReportService
{
    Task ReportRevision(Guid taskId, StateType stateType, long revisionNo, IEnumerable<SynchronizeErrorReport> errors);

    Task ReportTaskError(Guid taskId, bool isSource, TaskErrorCode errorCode, ErrorType errorType, string errorMessage, string fullErrorMessage = null);

    Task ReportTaskResolved(Guid taskId, bool isSource);

    Task ReportErrorFiles(Guid configId, IEnumerable<ErrorFileDto> errorFileDtos, bool isSource, CancellationToken cancellationToken);

    Task ReportResolvedErrorFiles(Guid configId, IEnumerable<ErrorFileDto> errorFileDtos, bool isSource, CancellationToken cancellationToken);

    Task RemoveErrorsForDeletedTasks(IReadOnlyCollection<Guid> existingTaskIds, CancellationToken cancellationToken);
}
