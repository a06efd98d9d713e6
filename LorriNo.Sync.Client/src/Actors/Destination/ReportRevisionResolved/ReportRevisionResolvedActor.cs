/*
 * Marks a destination revision's earlier errors as resolved by reporting an empty error list for
 * it. This happens only when the run had diff files, no blob failed, and the error report store
 * already holds a report for the current revision. The check and the report share a 30-second
 * limit linked to the parent token. The actor replies Complete or Failed to the sender and stops
 * itself after one message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Services.Revision;
using LorriNo.Sync.Client.Services.TrafficReporting;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Actors.Destination.ReportRevisionResolved;

public sealed class ReportRevisionResolvedActor : ReceiveActor
{
    private readonly IStateStore _stateStore;
    private readonly IErrorReportService _errorReportService;
    private readonly IStateErrorReportStore _stateErrorReportStore;
    private readonly CancellationToken _parentToken;
    private ILoggingAdapter _log = Logging.GetLogger(Context);

    public ReportRevisionResolvedActor(
        IStateStore stateStore,
        IErrorReportService errorReportService,
        IStateErrorReportStore stateErrorReportStore,
        CancellationToken cancellationToken)
    {
        _stateStore = stateStore;
        _errorReportService = errorReportService;
        _stateErrorReportStore = stateErrorReportStore;
        _parentToken = cancellationToken;

        ReceiveAsync<ReportRevisionResolvedMessages.ReportRevisionResolved>(HandleReportRevisionResolved);
    }

    private async Task HandleReportRevisionResolved(
        ReportRevisionResolvedMessages.ReportRevisionResolved message)
    {
        _log = Logging.GetLogger(Context)
            .WithContext(LogContextProperties.ConfigurationId, message.Configuration.TaskId)
            .WithContext(LogContextProperties.ConfigurationName, message.Configuration.Name ?? "Unnamed");
        var sender = Sender;
        var self = Self;
        var context = Context;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_parentToken);
        // Of the calls below, only the AnyAsync check receives this token.
        cts.CancelAfter(TimeSpan.FromSeconds(30));
        var cancellationToken = cts.Token;

        try
        {
            var state =
                await _stateStore.GetCurrentState(message.Configuration.TaskId, StateType.DestinationState);
            // Looks up the report stored for the revision that is current now; the result is only
            // enumerated by AnyAsync below.
            var existingReports = _stateErrorReportStore.GetLastErrorReport(message.Configuration.TaskId,
                StateType.DestinationState, state.Revision);

            // Example: 5 diff files, no failed blobs and an existing report lead to an empty
            // report being sent; 0 diff files or any failed blob skip it, and the reply is still
            // Complete. The store check runs only if the first two conditions hold.
            if (message.DiffFilesCount > 0
                && !message.FailedBlobStoreFileIds.Any()
                && await existingReports.AnyAsync(cancellationToken))
            {
                // An empty list is what records the revision as free of errors.
                await _errorReportService.ReportRevision(message.Configuration.TaskId, StateType.DestinationState,
                    state.Revision, new List<SynchronizeErrorReport>());
                _log.Info("Reported revision {Revision} errors resolved for task {TaskId}.",
                    state.Revision, message.Configuration.TaskId);
            }

            sender.Tell(new ReportRevisionResolvedMessages.ReportRevisionResolvedComplete());
        }
        catch (OperationCanceledException)
        {
            // A still-live parent token means the 30-second limit fired; both cases reply Failed.
            if (!_parentToken.IsCancellationRequested)
            {
                _log.Error("ReportRevisionResolved timed out after 30 seconds");
            }

            sender.Tell(new ReportRevisionResolvedMessages.ReportRevisionResolvedFailed());
        }
        catch (Exception e)
        {
            _log.Error(e, "Error while reporting revision resolved for task {TaskId}", message.Configuration.TaskId);
            sender.Tell(new ReportRevisionResolvedMessages.ReportRevisionResolvedFailed());
        }
        finally
        {
            // Stops the actor after every reply, including failures.
            context.Stop(self);
        }
    }
}
