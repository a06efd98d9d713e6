/*
 * Checks that the task folder on the configured file system can be used. It resolves a file system
 * helper for the task's configuration, creates the folder if it is missing, then creates and
 * deletes a temporary file named after the task id. The work is bounded by a 30-second timeout
 * linked to the parent token. Samba errors and other errors are both reported to the error
 * reporting actor, with a mapped or a generic error code, and then answered with a failure reply.
 * Cancellation only replies. The actor stops after one message.
 */
using Akka.Actor;
using Akka.Event;
using Akka.Hosting;
using LorriNo.FolderMonitor.FileSystem;
using LorriNo.Sync.Client.Actors.ErrorReporting;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Rest.v2;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.IO.FileSystem.Samba;

namespace LorriNo.Sync.Client.Actors.Destination.HealthCheck;

/// <summary>
/// Actor responsible for checking LorriNo can use the configured task folder.
/// Creates the task folder when it is missing and verifies that a temporary file can be written and deleted.
/// </summary>
public sealed class HealthCheckActor : ReceiveActor
{
    private readonly IFileSystemHelperFactoryResolver _systemHelperFactoryResolver;
    private readonly IActorRef _errorReportingActor;
    private readonly CancellationToken _parentToken;
    private ILoggingAdapter _log = Logging.GetLogger(Context);

    public HealthCheckActor(
        IFileSystemHelperFactoryResolver systemHelperFactoryResolver,
        IActorRegistry actorRegistry,
        CancellationToken cancellationToken)
    {
        _systemHelperFactoryResolver = systemHelperFactoryResolver;
        _parentToken = cancellationToken;
        // The error reporting actor is looked up once, when this actor is constructed, and reused
        // for every report.
        _errorReportingActor = actorRegistry.Get<Actors.ErrorReporting.ErrorReportingActor>();

        ReceiveAsync<HealthCheckMessages.DoHealthCheck>(HandleDoHealthCheck);
    }

    private async Task HandleDoHealthCheck(HealthCheckMessages.DoHealthCheck message)
    {
        _log = Logging.GetLogger(Context)
            .WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");

        var replyTo = Sender;
        var self = Self;
        var context = Context;

        // The linked source lives for the whole handler, including the catch blocks, and is
        // disposed when the method returns.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_parentToken);
        cts.CancelAfter(TimeSpan.FromSeconds(30));
        var cancellationToken = cts.Token;

        try
        {
            // The helper is disposed asynchronously when the try block ends, whether the check
            // succeeds or throws.
            await using var fileSystemHelper = _systemHelperFactoryResolver
                .Resolve(message.Configuration)
                .Create();

            var taskFolderPath = Common.Utils.FullPath(message.Configuration);

            var folderExists = await fileSystemHelper.DirectoryExists(taskFolderPath, cancellationToken);

            if (!folderExists)
            {
                await fileSystemHelper.CreateFolder(taskFolderPath, cancellationToken);
            }

            // The N format writes the task id as 32 hex digits without hyphens. Each task
            // therefore gets its own probe file name, and repeated checks for the same task reuse
            // that name.
            var healthCheckFilePath = Path.Combine(Common.Utils.FullPath(message.Configuration), $"healthcheck-{message.Configuration.TaskId:N}.tmp");

            // The write handle is opened and disposed at once without writing anything, so the
            // check covers only whether a file can be created.
            await using (var _ = await fileSystemHelper.WriteToFile(healthCheckFilePath, cancellationToken)) { }

            // Deleting the file also checks delete permission. If the delete throws, the probe
            // file may stay in the folder.
            await fileSystemHelper.DeleteFile(healthCheckFilePath, cancellationToken);

            replyTo.Tell(new HealthCheckMessages.HealthCheckCompleted());
        }
        catch (OperationCanceledException)
        {
            // The timeout is logged only when the parent did not cancel. Neither case is sent to
            // the error reporting actor.
            if (!_parentToken.IsCancellationRequested)
            {
                _log.Error("HealthCheck timed out after 30 seconds");
            }
            replyTo.Tell(new HealthCheckMessages.HealthCheckFailed("Operation was cancelled"));
        }
        catch (Samba2Exception ex)
        {
            _log.Error(ex, "Health check failed for the task folder");
            var (errorCode, mappedErrorType) = SambaTaskErrorMapper.Map(ex.Status, message.Configuration.IsSource);
            _errorReportingActor.Tell(new ErrorReportingMessages.ReportTaskError(
                message.Configuration.TaskId,
                message.Configuration.IsSource,
                errorCode,
                mappedErrorType,
                ex.GetFormattedMessage(false),
                ex.Message));
            replyTo.Tell(new HealthCheckMessages.HealthCheckFailed(ex.Message));
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Health check failed for the task folder");
            // Non-Samba failures always use GenericSyncError. The error type is SourceError or
            // DestinationError according to IsSource, and the last argument is null.
            _errorReportingActor.Tell(new ErrorReportingMessages.ReportTaskError(
                message.Configuration.TaskId,
                message.Configuration.IsSource,
                TaskErrorCode.GenericSyncError,
                message.Configuration.IsSource ? ErrorType.SourceError : ErrorType.DestinationError,
                ex.Message,
                null));
            replyTo.Tell(new HealthCheckMessages.HealthCheckFailed(ex.Message));
        }
        finally
        {
            context.Stop(self);
        }
    }
}
