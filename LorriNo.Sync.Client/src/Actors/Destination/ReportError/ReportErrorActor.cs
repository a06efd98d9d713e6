/*
 * Turns the unsuccessful destination-folder update results in a ReportError message into error
 * report entries and sends them to the error report service under the given revision number. It
 * then replies Complete or Failed to the sender and, in every case, stops itself, so each instance
 * handles a single request.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Akka.Actor;
using Akka.Event;
using LorriNo.DirectoryState.Common;
using LorriNo.DirectoryState.Common.Operations.PathParts;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Services.Revision;
using LorriNo.Sync.Client.Services.TrafficReporting;
using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Actors.Destination.ReportError;

public sealed class ReportErrorActor : ReceiveActor
{
    private readonly IErrorReportService _errorReportService;
    private ILoggingAdapter _log = Logging.GetLogger(Context);

    public ReportErrorActor(
        IErrorReportService errorReportService)
    {
        _errorReportService = errorReportService;
        ReceiveAsync<ReportErrorActorMessages.ReportError>(HandleReportError);
    }

    private async Task HandleReportError(ReportErrorActorMessages.ReportError message)
    {
        _log = Logging.GetLogger(Context).WithContext(LogContextProperties.ConfigurationId, message.Configuration.TaskId)
            .WithContext(LogContextProperties.ConfigurationName, message.Configuration.Name ?? "Unnamed");
        var sender = Sender;
        var self = Self;
        var context = Context;

        try
        {
            // The query is lazy and only runs when ReportRevision enumerates it, so errors thrown
            // while building entries land in the catch below. Successful results are dropped, so
            // if every update succeeded an empty sequence is reported.
            var errors = message.UpdateDestinationFolderResults
                .Where(result => !result.Success)
                .Select(result => new SynchronizeErrorReport
                {
                    Path = result.Path.Parent?.PathParts().Select(p => p.Name),
                    Name = result.Path.Name,
                    IsFolder = result.Path.IsFolder,
                    ChangeType = result.Change,
                    Details = result.ErrorDetail,
                    FileErrorCode = result.FileErrorCode,
                });

            await _errorReportService.ReportRevision(message.Configuration.TaskId, StateType.DestinationState, message.RevisionNumber,
                errors);

            sender.Tell(new ReportErrorActorMessages.ReportErrorComplete());
        }
        catch (Exception e)
        {
            _log.Error(e, "Error while reporting error");
            sender.Tell(new ReportErrorActorMessages.ReportErrorFailed(e.Message));
        }
        finally
        {
            // Runs after either reply, so the actor stops whether reporting succeeded or failed.
            context.Stop(self);
        }
    }
}
