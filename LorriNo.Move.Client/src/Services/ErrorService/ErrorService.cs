using System.Collections.Concurrent;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Infrastructure.Policies;
using LorriNo.Move.Client.Infrastructure.Utils;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Services.MoveServer;
using LorriNo.Move.Client.Services.MoveServer.Dto;
using Microsoft.EntityFrameworkCore;
using Polly.Retry;

namespace LorriNo.Move.Client.Services.ErrorService;

public class ErrorService(ILogger<IErrorService> logger, IServiceProvider services, DbContextProxy<FileTransferContext> contextProxy) : IErrorService
{
  private readonly DbContextProxy<FileTransferContext> _contextProxy = contextProxy;
  private readonly AsyncRetryPolicy _retryPolicy = PolicyFactory.CreateRetryForeverRetryPolicy(logger);
  private readonly ILogger<IErrorService> _logger = logger;
  private readonly IServiceProvider _services = services;
  
  // Error Tasks

  public async Task SaveTaskError(Guid configId, TaskErrorCode errorCode, string errorText, bool isSource, CancellationToken cancellationToken)
  {
    // Check if an unreported TaskError with same config already exists, because then no record should be added as that will soon be reported.
    // If that record has been resolved, then it will be removed, as ReportTaskErrorResolved is executed before SaveTaskError.
    var taskError = await _contextProxy.ExecuteAsync(context => context.TaskErrors.Where(x => x.ConfigComputedId == configId).FirstOrDefaultAsync());
    // Any existing row for this config, whatever its error code, blocks a new one, so only one
    // task error per config is kept at a time.
    if (taskError != null) return;
    
    _logger.LogInformation("Saving error for task: {ErrorText}.", errorText);
    
    var errorEntity = new TaskError
    {
      ConfigComputedId = configId,
      ErrorText = errorText,
      ErrorCode = errorCode,
      CreatedTime = DateTime.Now,
      IsSource = isSource
    };

    await _contextProxy.ExecuteAsync(async context =>
    {
      context.Add(errorEntity);
      return await context.SaveChangesAsync(cancellationToken);
    });
    
    _logger.LogInformation("Successfully saved error to be reported.");
  }

  public async Task ReportTaskErrorResolved(Guid configId, bool isSource, CancellationToken cancellationToken, IEnumerable<TaskErrorCode>? errorCodes = null)
  {
    var taskError = await _contextProxy.ExecuteAsync(async context =>
    {
      var error = await context.TaskErrors.Where(x => x.ConfigComputedId == configId  && (errorCodes == null || errorCodes.Contains(x.ErrorCode))).FirstOrDefaultAsync(cancellationToken);
      // An unreported error is simply deleted since the server never saw it. A reported one is
      // kept here and reported as resolved first, then deleted in ReportTaskErrorAsResolved.
      if (error is { Reported: false })
      {
        context.TaskErrors.Remove(error);
        await context.SaveChangesAsync(cancellationToken);
      }
      return error;
    });
    
    if (taskError is null) return; // No error to report resolved
    
    _logger.LogInformation("Reporting task as resolved. Error: {ErrorText}.", taskError.ErrorText);

    // Only reported errors reach the server; for unreported ones the delete above was enough.
    if (taskError.Reported) await ReportTaskErrorAsResolved(taskError, isSource, cancellationToken);
    
    _logger.LogInformation("Successfully reported task as resolved.");
  }
  
  private async Task ReportTaskErrorAsResolved(TaskError taskError, bool isSource, CancellationToken cancellationToken)
  {
    // Report error as resolved
    var errorDto = new TaskErrorDto
    {
      ConfigComputedId = taskError.ConfigComputedId,
      Error = false,
      ErrorText = taskError.ErrorText,
      ErrorCode = taskError.ErrorCode
    };
    
    using var scope = _services.CreateScope();
    var moveServerService = scope.ServiceProvider.GetRequiredService<IMoveServerService>();
    // The policy retries forever, so this call returns only on success or cancellation; the local
    // row is deleted only after the server accepted the resolution.
    await _retryPolicy.ExecuteAsync(async _ =>
    {
      await moveServerService.ReportTaskErrors(new Batch<TaskErrorDto>(errorDto), isSource, cancellationToken);
    }, cancellationToken);
    
    // Sent report successfully, remove from database
    await _contextProxy.ExecuteAsync(context => context.TaskErrors.Where(x => x.Id == taskError.Id).ExecuteDeleteAsync(cancellationToken));
  }
  
  // Error Files

  public async Task SaveSourceErrorFiles(Guid configId, IEnumerable<ErrorFileDto> errorFileDtos, CancellationToken cancellationToken)
  {
    var reportedErrorFiles = await _contextProxy.ExecuteAsync(context => 
      context.ErrorFiles.Where(errFile => errFile.ConfigComputedId == configId).ToArrayAsync());
    
    // Matching is by name and path only, so a file that already has a row for this config is
    // skipped even if its error code or text changed. This query runs again at each use because it
    // is deferred.
    var notReportedErrorFileDtos = errorFileDtos.Where(errFileDto => !reportedErrorFiles.Any(errFile => errFile.Name == errFileDto.Name && errFile.Path == errFileDto.Path));
    
    if (notReportedErrorFileDtos.Any())
    {
      _logger.LogInformation(
        "Saving error files: {Files}.",
        string.Join(", ", notReportedErrorFileDtos.Select(x => FileUtils.CombineFilePath(x.Path, x.Name))));
      
      var errorFiles = notReportedErrorFileDtos.Select(errorFile => new ErrorFile
      {
        ConfigComputedId = errorFile.ConfigComputedId,
        Name = errorFile.Name,
        ModTime = errorFile.ModTime,
        Path = errorFile.Path,
        Size = errorFile.Size,
        ErrorCode = errorFile.ErrorCode,
        ErrorText = errorFile.ErrorText,
        Error = errorFile.Error,
        IsSource = true
      });
      
      await _contextProxy.ExecuteAsync(context =>
      {
        context.ErrorFiles.AddRange(errorFiles);
        return context.SaveChangesAsync();
      });
      
      _logger.LogInformation("Successfully saved error files to be reported.");
    }
  }

  public async Task<IEnumerable<string>> ReportSourceErrorFilesResolved(Guid configId, IEnumerable<DuaFile> duaFileDtos, CancellationToken cancellationToken)
  {
    // Only source rows are matched here, and they are reported with the source flag.
    var reportedErrorFiles = await _contextProxy.ExecuteAsync(context => context.ErrorFiles.Where(errFile => errFile.ConfigComputedId == configId && errFile.IsSource).ToListAsync());
    if (reportedErrorFiles.Any())
    {
      var errorFilesToReport = reportedErrorFiles.Where(errFile => duaFileDtos.Any(duaFile => duaFile.Filename == errFile.Name && duaFile.Path == errFile.Path));
      if (errorFilesToReport.Any())
      {
        _logger.LogInformation(
          "Reporting error files as resolved: {Files}.",
          string.Join(", ", errorFilesToReport.Select(x => FileUtils.CombineFilePath(x.Path, x.Name))));
        
        return await ReportResolvedErrorFiles(errorFilesToReport, cancellationToken, true);
      }
    }

    return Enumerable.Empty<string>();
  }

  public async Task ReportDestinationErrorFilesResolved(Guid configId, IEnumerable<DuaFile> packageFiles, CancellationToken cancellationToken)
  {
    // Only destination rows are considered here.
    var reportedErrorFiles = await _contextProxy.ExecuteAsync(context => context.ErrorFiles.Where(errFile => errFile.ConfigComputedId == configId && !errFile.IsSource).ToListAsync());
    if (reportedErrorFiles.Any())
    {
      var errorFilesToReport = reportedErrorFiles.Where(errFile => packageFiles.Any(f => f.Filename == errFile.Name && f.Path == errFile.Path)).ToList();

      if (errorFilesToReport.Any())
      {
        _logger.LogInformation(
          "Reporting destination error files as resolved: {Files}.",
          string.Join(", ", errorFilesToReport.Select(x => FileUtils.CombineFilePath(x.Path, x.Name))));
        
        await ReportResolvedErrorFiles(errorFilesToReport, cancellationToken, false);
      }
    }
  }
  
  public async Task<IEnumerable<string>> ResolveRemovedFiles(Guid configId, IEnumerable<string> allFiles, CancellationToken cancellationToken)
  {
    // If there are errors on files that are no longer present we remove them and report them as resolved.
    var reportedErrorFiles = await _contextProxy.ExecuteAsync(context => context.ErrorFiles.Where(errFile => errFile.ConfigComputedId == configId && errFile.IsSource).ToListAsync());
    if (reportedErrorFiles.Any())
    {
      // A file counts as removed when its combined path equals none of the given paths. With an
      // empty list every stored source error file for the config is resolved.
      var resolvedErrorFiles = reportedErrorFiles.Where(errFile => allFiles.All(file => file != FileUtils.CombineFilePath(errFile.Path, errFile.Name)));
      if (resolvedErrorFiles.Any())
      {
        _logger.LogInformation(
          "Resolving removed error files: {Files}.",
          string.Join(", ", resolvedErrorFiles.Select(x => FileUtils.CombineFilePath(x.Path, x.Name))));
        
        return await ReportResolvedErrorFiles(resolvedErrorFiles, cancellationToken, true);
      }
    }

    return Enumerable.Empty<string>();
  }
  
  private async Task<IEnumerable<string>> ReportResolvedErrorFiles(IEnumerable<ErrorFile> removedErrorFiles, CancellationToken cancellationToken, bool isSource)
  {
    // Ids are collected so the rows can be loaded fresh in a new context; the Reported flag may
    // have changed since the caller read them.
    var removedIds = removedErrorFiles.Select(errFile => errFile.Id).ToList();
    
    // Delete rows from database that are not reported yet, that don't need to be reported as a resolved error file.
    // Get existing error files which are already reported, so that they can be reported as removed.
    var errorFilesToResolve = await _contextProxy.ExecuteAsync(async context =>
    {
      // Rows already deleted by another path are simply absent here and are neither deleted again
      // nor reported.
      var storedErrorFiles = await context.ErrorFiles.Where(errFile => removedIds.Contains(errFile.Id)).ToListAsync(cancellationToken);
      
      // Delete error file rows that are not already reported, there is no need to report that they should be removed.
      context.ErrorFiles.RemoveRange(storedErrorFiles.Where(errFile => !errFile.Reported));
      await context.SaveChangesAsync(cancellationToken);
        
      return storedErrorFiles.Where(errFile => errFile.Reported).ToList();
    });

    // Only rows the server has already seen need a resolved report; unreported ones were deleted
    // just above.
    if (errorFilesToResolve.Count is not 0) await ReportErrorFilesAsResolved(errorFilesToResolve, isSource, cancellationToken);

    _logger.LogInformation("Successfully reported resolved error files.");

    // Returns every path passed in, including rows deleted without a server call, so callers see
    // all files whose errors were cleared.
    return removedErrorFiles.Select(file => FileUtils.CombineFilePath(file.Path, file.Name));
  }
  
  /// <summary>
  /// Report the errorFiles as resolved and remove them from the database
  /// </summary>
  private async Task ReportErrorFilesAsResolved(IReadOnlyCollection<ErrorFile> errorFiles, bool isSource, CancellationToken cancellationToken)
  {
    // Copy files to resolvedErrorFiles as errorFiles might be removed in between removal from database and sending request to server
    var resolvedErrorFilesDto = errorFiles.Select(errFile => ToErrorFileDto(errFile, false)).ToList();
    
    using var scope = _services.CreateScope();
    var moveServerService = scope.ServiceProvider.GetRequiredService<IMoveServerService>();
    // The policy retries forever, so rows are deleted only after the server accepted the batch;
    // cancellation stops before the delete and leaves the rows.
    await _retryPolicy.ExecuteAsync(async _ =>
    {
      await moveServerService.ReportFileErrors(resolvedErrorFilesDto, isSource, cancellationToken);
    }, cancellationToken);

    var resolvedIds = errorFiles.Select(errFile => errFile.Id).ToList();
    
    // Remove the file from database
    await _contextProxy.ExecuteAsync(context => context.ErrorFiles.Where(errFile => resolvedIds.Contains(errFile.Id)).ExecuteDeleteAsync(cancellationToken));
  }

  private static ErrorFileDto ToErrorFileDto(ErrorFile errorFile, bool error)
  {
    return new ErrorFileDto
    {
      Name = errorFile.Name,
      ConfigComputedId = errorFile.ConfigComputedId,
      Error = error,
      ErrorCode = errorFile.ErrorCode,
      ErrorText = errorFile.ErrorText,
      ModTime = errorFile.ModTime,
      Path = errorFile.Path,
      Size = errorFile.Size,
    };
  }

  public async Task SaveDestinationErrorFiles(Guid configId, ErrorFile? errorFile, IEnumerable<DuaFile> unpackedFiles, CancellationToken cancellationToken)
  {
    var reportedErrorFiles = await _contextProxy.ExecuteAsync(context => 
      context.ErrorFiles.Where(errFile => errFile.ConfigComputedId == configId).ToArrayAsync());

    if (errorFile is not null)
    {
      // Only the single given error file is saved, and only when no row for this config has the
      // same name and path.
      var notReported = !reportedErrorFiles.Any(errFile => errFile.Name == errorFile.Name && errFile.Path == errorFile.Path);
      if (notReported)
      {
        _logger.LogInformation("Saving error file: {Files}", FileUtils.CombineFilePath(errorFile.Path, errorFile.Name));
        // Marks the row as a destination error so the destination paths report it with the
        // destination flag.
        errorFile.IsSource = false;
        await _contextProxy.ExecuteAsync(context =>
        {
          context.ErrorFiles.Add(errorFile);
          return context.SaveChangesAsync();
        });
        
        _logger.LogInformation("Successfully saved error files.");
      }
    }

    // Uses the snapshot read before the insert, so a file saved just now is never resolved in the
    // same call. Only destination rows are resolved here, as they are reported with the destination flag.
    var reportedErrorFilesToReport = reportedErrorFiles.Where(resErrFile => !resErrFile.IsSource && unpackedFiles.Any(file => resErrFile.Name == file.Filename && resErrFile.Path == file.Path));

    if (reportedErrorFilesToReport.Any())
    {
      _logger.LogInformation("Reporting error file as resolved: {Files}",
        string.Join(", ", reportedErrorFilesToReport.Select(resErrFile => FileUtils.CombineFilePath(resErrFile.Path, resErrFile.Name))));

      await ReportResolvedErrorFiles(reportedErrorFilesToReport, cancellationToken, false);
    }
  }

  public async Task ReportTaskErrors(CancellationToken cancellationToken)
  {
    // The 30 second delay gives ReportTaskErrorResolved time to delete a short-lived error before
    // it is ever sent. Example: created at 10:00:00, first eligible after 10:00:30.
    var taskErrors = await _contextProxy.ExecuteAsync(context => context.TaskErrors.Where(x => x.Reported == false && x.CreatedTime.AddSeconds(30) < DateTime.Now).ToListAsync());
    if (taskErrors.Count == 0) return;
    
    using var scope = _services.CreateScope();
    var moveServerService = scope.ServiceProvider.GetRequiredService<IMoveServerService>();
    foreach (var error in taskErrors)
    {
      var errorDto = new TaskErrorDto
      {
        ConfigComputedId = error.ConfigComputedId,
        Error = true,
        ErrorCode = error.ErrorCode,
        ErrorText = error.ErrorText
      };   

      await _retryPolicy.ExecuteAsync(async _ =>
      {
        await moveServerService.ReportTaskErrors(new Batch<TaskErrorDto>(errorDto), error.IsSource, cancellationToken);
      }, cancellationToken);

      // Update as reported successfully only when successfully reported to move server
      error.Reported = true;
      _logger.LogInformation("Successfully reported error {Error}", error.ErrorText);
    }

    // Reported flags are saved only after every server call succeeded, so a crash before this
    // point re-sends the errors on the next run instead of losing them.
    var resolvedWhileReporting = 
      await _contextProxy.ExecuteAsync(async context => await SaveTaskErrors(taskErrors, context));
    
    // These rows were resolved locally while the error report was in flight; the server now holds
    // them as errors, so a resolved report must follow.
    foreach (var error in resolvedWhileReporting)
    {
      await ReportTaskErrorAsResolved(error, error.IsSource, cancellationToken);
      _logger.LogDebug("Reported error {Error} as resolved, it was resolved while being reported", error.ErrorText);
    }
  }

  public async Task ReportErrorFiles(CancellationToken cancellationToken)
  {
    // Unlike task errors, this delay compares ModTime against UTC now, so ModTime is expected to
    // be in UTC. A file is reported only once its ModTime is more than 30 seconds old.
    var fileErrors = await _contextProxy.ExecuteAsync(context => 
      context.ErrorFiles.Where(x => x.Reported == false && x.ModTime.AddSeconds(30) < DateTime.UtcNow).ToListAsync());

    var sourceFileErrors = fileErrors.Where(x => x.IsSource).ToList();
    var destinationFileErrors = fileErrors.Where(x => !x.IsSource).ToList();

    if (sourceFileErrors.Count == 0 && destinationFileErrors.Count == 0) return;

    using var scope = _services.CreateScope();
    var moveServerService = scope.ServiceProvider.GetRequiredService<IMoveServerService>();

    if (sourceFileErrors.Count != 0)
    {
      await _retryPolicy.ExecuteAsync(async _ =>
      {
        await moveServerService.ReportFileErrors(sourceFileErrors.Select(errFile => ToErrorFileDto(errFile, true)), true, cancellationToken);
      }, cancellationToken);
      
      _logger.LogInformation("Successfully reported source error files {Errors}", string.Join(";", sourceFileErrors.Select(x => x.ErrorText)));
    }

    if (destinationFileErrors.Count != 0)
    {
      await _retryPolicy.ExecuteAsync(async _ =>
      {
        await moveServerService.ReportFileErrors(destinationFileErrors.Select(errFile => ToErrorFileDto(errFile, true)), false, cancellationToken);
      }, cancellationToken);

      _logger.LogInformation("Successfully reported destination error files {Errors}",
        string.Join(";", destinationFileErrors.Select(x => x.ErrorText)));
    }

    foreach (var fileError in fileErrors)
    {
      // Update as reported successfully only when successfully reported to move server
      fileError.Reported = true;
    }
    
    // Reported flags are saved only after every server call succeeded, so a crash before this
    // point re-sends the errors on the next run instead of losing them.
    var resolvedWhileReporting =
      await _contextProxy.ExecuteAsync(async context => await SaveErrorFiles(fileErrors, context));

    // Grouped by IsSource because the server call takes one side flag per batch; resolved source
    // and destination files go out as separate requests.
    foreach (var g in resolvedWhileReporting.GroupBy(errFile => errFile.IsSource))
    {
      var resolvedErrorFiles = g.ToList();
      await ReportErrorFilesAsResolved(resolvedErrorFiles, g.Key, cancellationToken);
      _logger.LogDebug("Reported file errors {Errors} as resolved, they were resolved while being reported", string.Join(", ", resolvedErrorFiles.Select(x => FileUtils.CombineFilePath(x.Path, x.Name))));
    }
  }

  /// <summary>
  /// Remove error files and task errors associated with computed move configs that no longer exist in the client config.
  /// This prevents stale errors from blocking syncs after a config is deleted and thus transitioning from error to sent.
  /// </summary>
  public async Task RemoveErrorsForDeletedConfigs(IReadOnlyCollection<Guid> existingConfigIds, CancellationToken cancellationToken)
  {
    var removed = await _contextProxy.ExecuteAsync(async context =>
    {
      // An empty id list deletes every task error and error file row. Both deletes run straight in
      // the database without loading or tracking the rows.
      var taskErrorCount = await context.TaskErrors
        .Where(x => !existingConfigIds.Contains(x.ConfigComputedId))
        .ExecuteDeleteAsync(cancellationToken);

      var errorFileCount = await context.ErrorFiles
        .Where(x => !existingConfigIds.Contains(x.ConfigComputedId))
        .ExecuteDeleteAsync(cancellationToken);

      return taskErrorCount + errorFileCount;
    });

    if (removed > 0)
      _logger.LogInformation("Removed {Count} error rows belonging to deleted move tasks.", removed);
  }
  
  private async Task<List<TaskError>> SaveTaskErrors(IEnumerable<TaskError> taskErrors, FileTransferContext context)
  {
    // Do not wait for other processes that delete errors
    // It would only delay needed linefeeds
    
    var taskErrorsList = new List<TaskError>(taskErrors);
    var resolvedWhileReporting = new List<TaskError>();
    try
    {
      foreach (var taskError in taskErrorsList)
      {
        // Update attaches the rows as modified so one SaveChanges writes all Reported flags; a row
        // deleted in the meantime makes it throw a concurrency exception.
        context.TaskErrors.Update(taskError);
        
      }
      await context.SaveChangesAsync();
    }
    catch (DbUpdateConcurrencyException _)
    {
      _logger.LogWarning("Error occurred while saving that task errors were reported, trying again.");
      
      // Concurrency issue handling
      // Other processes can delete an entity, making saveChangesAsync throw an error
      // Handle deleted entities
      
      foreach (var taskError in taskErrorsList.ToList())
      {
        // After a concurrent delete, EF Core reload finds no row and leaves the entry Detached,
        // which is how rows removed during reporting are recognised here.
        var entry = context.Entry(taskError);
        await entry.ReloadAsync();
        
        if (entry.State is EntityState.Detached)
        {
          // Did not succeed in saving as Updated, that request was already sent because request was made before another process deleted.
          // Since Remove was executed before the resolved request it is not already removed on the server and therefore needs to re-report request that error was resolved after reported presence of error.
          taskErrorsList.Remove(taskError);
          // Id is reset so the row is inserted again as a new record, still marked Reported, then
          // reported as resolved by the caller and deleted by that step.
          taskError.Id = 0;
          taskError.Reported = true;
          context.TaskErrors.Add(taskError);
          resolvedWhileReporting.Add(taskError);
        }
        else
        {
          taskError.Reported = true;
        }
      }
      await context.SaveChangesAsync();
    }
    
    // Report logging only once for successfully remaining entities.
    if (taskErrorsList.Any())
      _logger.LogDebug("Successfully saved task errors reported {Error}", string.Join(", ", taskErrorsList.Select(x => x.ErrorText)));

    return resolvedWhileReporting;
  }
  
  private async Task<List<ErrorFile>> SaveErrorFiles(IEnumerable<ErrorFile> errorFiles, FileTransferContext context)
  {
    // Do not wait for other processes that delete errors
    // It would only delay needed linefeeds

    var errorFilesList = new List<ErrorFile>(errorFiles);
    var resolvedWhileReporting = new List<ErrorFile>();
    try
    {
      foreach (var errFile in errorFilesList)
      {
        // Update attaches the rows as modified so one SaveChanges writes all Reported flags; a row
        // deleted in the meantime makes it throw a concurrency exception.
        context.ErrorFiles.Update(errFile);
        
      }
      await context.SaveChangesAsync();
    }
    catch (DbUpdateConcurrencyException _)
    {
      _logger.LogWarning("Error occurred while saving that file errors were reported, trying again.");
      
      // Concurrency issue handling
      // Other processes can delete an entity, making saveChangesAsync throw an error
      // Handle deleted entities
      
      foreach (var fileError in errorFilesList.ToList())
      {
        // After a concurrent delete, EF Core reload finds no row and leaves the entry Detached,
        // which is how rows removed during reporting are recognised here.
        var entry = context.Entry(fileError);
        await entry.ReloadAsync();
        
        if (entry.State is EntityState.Detached)
        {
          // Did not succeed in saving as Updated, that request was already sent because request was made before another process deleted.
          // Since Remove was executed before the resolved request it is not already removed on the server and therefore needs to re-report request that error was resolved after reported presence of error.
          errorFilesList.Remove(fileError);
          // Id is reset so the row is inserted again as a new record, still marked Reported, then
          // reported as resolved by the caller and deleted by that step.
          fileError.Id = 0;
          fileError.Reported = true;
          context.ErrorFiles.Add(fileError);
          resolvedWhileReporting.Add(fileError);
        }
        else
        {
          fileError.Reported = true;
        }
      }
      await context.SaveChangesAsync();
    }
    
    // Report logging only once for successfully remaining entities.
    if (errorFilesList.Any()) _logger.LogDebug("Successfully saved file errors reported {Error}", string.Join(", ", errorFilesList.Select(x => x.ErrorText)));
    
    return resolvedWhileReporting;
  }
}
