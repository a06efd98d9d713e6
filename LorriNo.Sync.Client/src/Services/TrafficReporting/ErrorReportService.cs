/*
 * Reports synchronization errors for tasks and files to the report service and keeps a local
 * record of what was reported, so that an unchanged error is not sent again. Revision errors are
 * compared with the last stored error report for the same task and state type. Task errors and
 * error files are compared with rows in a sync context that each method opens for itself. Local
 * changes are saved only after the report call returns, so a failed call leaves the record as it
 * was and a later call sends the same data again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Client.Infrastructure.Model;
using LorriNo.Sync.Client.Services.ReportService;
using LorriNo.Sync.Client.Services.Revision;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;
using LorriNo.Sync.Rest.v2;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Polly.Retry;

namespace LorriNo.Sync.Client.Services.TrafficReporting;

/// <summary>
/// Holds no state of its own beyond the injected services and the retry policy.
/// </summary>
public class ErrorReportService : IErrorReportService
{
    private readonly IReportService _reportService;
    private readonly IStateErrorReportStore _stateErrorReportStore;
    private readonly ILogger<ErrorReportService> _logger;
    private readonly ISyncContextFactory _syncContextFactory;
    /// <summary>
    /// Built once in the constructor from PolicyFactory with this service's logger, and used for
    /// every report call except the one in ReportRevision, which runs once.
    /// </summary>
    private readonly AsyncRetryPolicy _retryPolicy;

    public ErrorReportService(IReportService reportService, IStateErrorReportStore stateErrorReportStore, ISyncContextFactory syncContextFactory, ILogger<ErrorReportService> logger)
    {
        _syncContextFactory = syncContextFactory;
        _reportService = reportService;
        _stateErrorReportStore = stateErrorReportStore;
        _logger = logger;
        _retryPolicy = PolicyFactory.CreateRetryForeverRetryPolicy(logger);
    }

    /// <summary>
    /// Sends a revision's errors only when they differ from the last stored report. For example, a
    /// stored report of A, B and a new list A, B returns without sending, while B, A or only A is
    /// sent, because the lists are compared by position.
    /// </summary>
    public async Task ReportRevision(Guid taskId, StateType stateType, long revisionNo, IEnumerable<SynchronizeErrorReport> errors)
    {
        var lastReport = _stateErrorReportStore.GetLastErrorReport(taskId, stateType);
        // An empty stored report counts as no report, so an empty errors list is sent again on
        // every call.
        var anyResultEallier = await lastReport.AnyAsync();
        if (anyResultEallier)
        {
            if (await CompareErrorLists(lastReport, errors))
            {
                return;
            }
        }

        // Each error becomes a FileEntryException, with its folder path copied into an array.
        var errorEntries = new List<FileEntryException>();

        foreach (var error in errors)
        {
            _logger.LogWarning("Operation failed for Item {FItem}: {Details}", error.Name, error.Details);

            errorEntries.Add(new FileEntryException
            {
                Folder = error.Path.ToArray(),
                Name = error.Name,
                IsFolder = error.IsFolder,
                StateChange = error.ChangeType,
                ErrorMessage = error.Details,
                FileErrorCode = error.FileErrorCode
            });
        }

        var result = await _reportService.ReportDownloadComplete(taskId, revisionNo, errorEntries);

        // The throw comes before SetLastErrorReport, so the stored report stays the older one and
        // the same errors are sent again on the next call.
        if (result.IsError)
        {
            throw new Exception("Unable to report download complete: " + result.ErrorMessage);
        }

        await _stateErrorReportStore.SetLastErrorReport(taskId, stateType, revisionNo, errors);
    }

    /// <summary>
    /// Reads only the first stored row for the task. fullErrorMessage is used only in the log,
    /// while the stored and reported text is always errorMessage.
    /// </summary>
    public async Task ReportTaskError(Guid taskId, bool isSource, TaskErrorCode errorCode, ErrorType errorType,
        string errorMessage, string fullErrorMessage = null)
    {
        _logger.LogWarning("{taskId} reported an error: {errorType}. Details: {details}", taskId, errorType,
            string.IsNullOrWhiteSpace(fullErrorMessage) ? errorMessage : fullErrorMessage);

        using var scope = _syncContextFactory.CreateSyncContext();
        var context = scope.Context;

        var previousError = await context.TaskErrors.Where(x => x.ConfigComputedId == taskId)
            .FirstOrDefaultAsync();

        if (previousError != null)
        {
            // For example, if the stored row and the new call have the same code and the same
            // message, the service is not contacted. If only the message differs, the row is
            // updated and reported.
            if (previousError.ErrorCode == errorCode && previousError.ErrorText == errorMessage)
            {
                return;
            }

            // The row is tracked by the context, and the change is written only by
            // SaveChangesAsync after the report.
            previousError.ErrorCode = errorCode;
            previousError.ErrorText = errorMessage;
        }
        else
        {
            context.TaskErrors.Add(new()
            {
                ConfigComputedId = taskId,
                ErrorCode = errorCode,
                ErrorText = errorMessage
            });
        }

        // Error = true marks the task as failing. ReportTaskResolved sends the same shape with
        // Error = false.
        var taskError = new TaskErrorDto
        {
            IsSource = isSource,
            Errors = new V2DtoErrorTask[]
            {
                new()
                {
                    ConfigComputedId = taskId,
                    Error = true,
                    ErrorCode = errorCode,
                    ErrorText = errorMessage
                }
            }
        };

        // The policy runs with CancellationToken.None, so the caller cannot cancel a report in
        // progress. The returned result is not checked here.
        await _retryPolicy.ExecuteAsync(async ct =>
        {
            var result = await _reportService.ReportTaskError(taskError, isSource, ct);
            return result;
        }, CancellationToken.None);

        // Saving after the report means that a thrown report leaves no row, so a repeat of the
        // same error is reported again.
        await context.SaveChangesAsync();
        _logger.LogInformation("Successfully reported error task.");
    }

    /// <summary>
    /// Does nothing when no error is stored for the task. Otherwise it sends the stored code and
    /// text with Error = false and then deletes the row.
    /// </summary>
    public async Task ReportTaskResolved(Guid taskId, bool isSource)
    {
        using var scope = _syncContextFactory.CreateSyncContext();
        var context = scope.Context;

        var previousError = await context.TaskErrors.Where(x => x.ConfigComputedId == taskId)
            .FirstOrDefaultAsync();

        if (previousError != null)
        {
            _logger.LogInformation("Reporting task as resolved. Error: " + previousError.ErrorText + ".");

            var errorDto = new TaskErrorDto
            {
                IsSource = isSource,
                Errors = new V2DtoErrorTask[]
                {
                    new()
                    {
                        ConfigComputedId = taskId,
                        Error = false,
                        ErrorCode = previousError.ErrorCode,
                        ErrorText = previousError.ErrorText
                    }
                }
            };

            await _retryPolicy.ExecuteAsync(async ct =>
            {
                var result = await _reportService.ReportTaskError(errorDto, isSource, ct);
                return result;
            }, CancellationToken.None);

            // The row is removed only after the report returns, so a failed report keeps it and a
            // later call reports the resolution again.
            context.TaskErrors.Remove(previousError);
            await context.SaveChangesAsync();

            _logger.LogInformation("Successfully reported task as resolved.");
        }
    }

    /// <summary>
    /// Returns true only when both sequences have the same length and each pair at the same
    /// position compares as zero through CompareTo. For example, lengths 3 and 2 return false
    /// without reading any items. The count check lets the loop index both arrays.
    /// </summary>
    private async Task<bool> CompareErrorLists(IAsyncEnumerable<SynchronizeErrorReport> lhs,
        IEnumerable<SynchronizeErrorReport> rhs)
    {
        var lhsCount = await lhs.CountAsync();
        var rhsCount = rhs.Count();

        if (lhsCount != rhsCount)
        {
            return false;
        }

        // lhs is enumerated a second time here, after CountAsync.
        var lhsCached = await lhs.ToArrayAsync();
        var rhsCached = rhs.ToArray();

        for (var i = 0; i < lhsCount; i++)
        {
            if (lhsCached[i].CompareTo(rhsCached[i]) != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Sends only the files whose FullPath matches no stored ErrorFile for configId. For example,
    /// with /a and /b stored and /b and /c passed in, only /c is reported and stored.
    /// </summary>
    public async Task ReportErrorFiles(Guid configId, IEnumerable<ErrorFileDto> errorFileDtos, bool isSource,
        CancellationToken cancellationToken)
    {
        using var scope = _syncContextFactory.CreateSyncContext();
        var context = scope.Context;

        var reportedErrorFiles = await context.ErrorFiles
            .Where(errFile => errFile.ConfigComputedId == configId).ToArrayAsync(cancellationToken);

        List<ErrorFileDto> notReportedErrorFiles = errorFileDtos
            .Where(
                errFileDto =>
                    reportedErrorFiles.All(errFile => errFile.FullPath != errFileDto.FullPath))
            .ToList();

        if (notReportedErrorFiles.Any())
        {
            _logger.LogInformation("Reporting error files: " +
                                   string.Join(", ", notReportedErrorFiles.Select(x => x.FullPath)) + ".");

            // Each entity takes its ConfigComputedId from its DTO, not from configId. The lazy
            // Select is enumerated by AddRangeAsync.
            var errorFiles = notReportedErrorFiles.Select(errorFile => new ErrorFile
            {
                ConfigComputedId = errorFile.ConfigComputedId,
                Name = errorFile.Name,
                ModTime = errorFile.ModTime,
                FullPath = errorFile.FullPath,
                Size = errorFile.Size,
                ErrorCode = errorFile.ErrorCode,
                ErrorText = errorFile.ErrorText
            });

            await context.ErrorFiles.AddRangeAsync(errorFiles, cancellationToken);

            await _retryPolicy.ExecuteAsync(async ct =>
                {
                    // The service call receives the method's cancellationToken, the same token
                    // that was given to the policy, rather than the ct lambda parameter.
                    var result =
                        await _reportService.ReportFileErrors(notReportedErrorFiles, isSource, cancellationToken);

                    return result;
                },
                cancellationToken);

            // The files are stored as reported only after the service accepted them. Until then a
            // later call sends them again.
            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully reported error files.");
        }
    }

    /// <summary>
    /// Treats each stored file for configId whose path is missing from the current list as
    /// resolved. For example, with /a and /b stored and only /b passed in, /a is reported with
    /// Error = false and deleted. An empty list resolves every stored file.
    /// </summary>
    public async Task ReportResolvedErrorFiles(Guid configId, IEnumerable<ErrorFileDto> errorFileDtos, bool isSource,
        CancellationToken cancellationToken)
    {
        using var scope = _syncContextFactory.CreateSyncContext();
        var context = scope.Context;

        var reportedErrorFiles = await context.ErrorFiles
            .Where(errFile => errFile.ConfigComputedId == configId).ToArrayAsync(cancellationToken);

        var resolverErrorFiles = reportedErrorFiles.Where(errFileDto =>
                errorFileDtos.All(errFile => errFile.FullPath != errFileDto.FullPath))
            .ToList();

        // Path is derived from the stored FullPath and Name through FileUtils.
        var resolverErrorFilesDtos = resolverErrorFiles
            .Select(x => new ErrorFileDto
            {
                ConfigComputedId = x.ConfigComputedId,
                Name = x.Name,
                FullPath = x.FullPath,
                Path = FileUtils.GetPathFromFullPath(x.FullPath, x.Name),
                Size = x.Size,
                ModTime = x.ModTime,
                Error = false,
                ErrorCode = x.ErrorCode,
                ErrorText = x.ErrorText
            }).ToList();



        if (resolverErrorFilesDtos.Any())
        {
            _logger.LogInformation("Reporting resolved error files: " +
                                   string.Join(", ", resolverErrorFilesDtos.Select(x => x.FullPath)) + ".");

            await _retryPolicy.ExecuteAsync(async ct =>
                {
                    var result =
                        await _reportService.ReportFileErrors(resolverErrorFilesDtos, isSource, cancellationToken);

                    return result;
                },
                cancellationToken);

            // The rows are deleted only after the report returns, so a failure reports the same
            // files as resolved on the next call.
            context.ErrorFiles.RemoveRange(resolverErrorFiles);
            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully reported resolved error files.");
        }
    }

    /// <summary>
    /// Deletes the task errors, error files and error reports of every task that is not in
    /// existingTaskIds. An empty collection deletes all of them. The TaskErrors and ErrorFiles
    /// tables are loaded whole and filtered in memory.
    /// </summary>
    public async Task RemoveErrorsForDeletedTasks(IReadOnlyCollection<Guid> existingTaskIds, CancellationToken cancellationToken)
    {
        using var scope = _syncContextFactory.CreateSyncContext();
        var context = scope.Context;

        var orphanedTaskErrors = (await context.TaskErrors.ToArrayAsync(cancellationToken))
            .Where(x => !existingTaskIds.Contains(x.ConfigComputedId)).ToList();

        var orphanedErrorFiles = (await context.ErrorFiles.ToArrayAsync(cancellationToken))
            .Where(x => !existingTaskIds.Contains(x.ConfigComputedId)).ToList();

        // Error reports link to a sync task's row Id, while existingTaskIds holds TaskId values,
        // so orphaned task ids are first mapped to row ids.
        var syncTasks = await context.SyncTasks.Select(x => new { x.Id, x.TaskId }).ToArrayAsync(cancellationToken);

        var orphanedSyncTaskIds = syncTasks.Where(x => !existingTaskIds.Contains(x.TaskId)).Select(x => x.Id).ToList();

        // Skips the query when no sync task is orphaned.
        var orphanedSyncErrorReports = orphanedSyncTaskIds.Count == 0
            ? new List<SyncErrorReport>()
            : await context.ErrorReports.Where(x => orphanedSyncTaskIds.Contains(x.Task.Id)).ToListAsync(cancellationToken);

        // All three removals are written in one SaveChangesAsync, and nothing is saved or logged
        // when there is nothing to delete.
        if (orphanedTaskErrors.Count > 0 || orphanedErrorFiles.Count > 0 || orphanedSyncErrorReports.Count > 0)
        {
            context.TaskErrors.RemoveRange(orphanedTaskErrors);
            context.ErrorFiles.RemoveRange(orphanedErrorFiles);
            context.ErrorReports.RemoveRange(orphanedSyncErrorReports);

            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Removed errors belonging to deleted sync tasks: {TaskErrors} task errors, {ErrorFiles} error files, {ErrorReports} error reports.",
                orphanedTaskErrors.Count, orphanedErrorFiles.Count, orphanedSyncErrorReports.Count);
        }
    }
}
