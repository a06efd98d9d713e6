using System.Collections.Immutable;
using LorriNo.Sync.Client.Services.ReportService;
using LorriNo.Sync.Rest.v2;

namespace LorriNo.Sync.Client.Actors.ErrorReporting;

/// <summary>
/// Messages for the ErrorReportingActor.
/// </summary>
public static class ErrorReportingMessages
{
    /// <summary>
    /// Report error file counts to the CommandCenter.
    /// </summary>
    public sealed record ReportErrorFiles(
        Guid TaskId,
        bool IsSource,
        ImmutableArray<ErrorFileDto> ErrorFiles);

    /// <summary>
    /// Report resolved error files to the CommandCenter.
    /// </summary>
    public sealed record ReportResolvedErrorFiles(
        Guid TaskId,
        bool IsSource,
        ImmutableArray<ErrorFileDto> ErrorFiles);

    /// <summary>
    /// Report a task error.
    /// </summary>
    public sealed record ReportTaskError(
        Guid TaskId,
        bool IsSource,
        TaskErrorCode ErrorCode,
        ErrorType ErrorType,
        string ErrorMessage,
        string? FullErrorMessage = null);

    /// <summary>
    /// Report that a task error has been resolved.
    /// </summary>
    public sealed record ReportTaskResolved(
        Guid TaskId,
        bool IsSource);

    /// <summary>
    /// Remove error reports for tasks that no longer exist.
    /// </summary>
    public sealed record RemoveErrorsForDeletedTasks(
        ImmutableArray<Guid> ExistingTaskIds);
}
