/*
 * A one-shot actor that asks the blob transfer state store to create a transfer job for one task's
 * revision and differences. It answers the requester with BlobTransferJobCreated, or with
 * BlobTransferJobFailed carrying the exception message. It stops itself after the one request,
 * whichever way that request ends.
 */
using System.Collections.Immutable;
using Akka.Actor;
using Akka.Event;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Stores;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Actors.Source.TransferFiles;

public sealed class CreateBlobTransferJobActor : ReceiveActor
{
    private readonly IBlobTransferStateStore _blobTransferStateStore;
    private ILoggingAdapter _log = Context.GetLogger();

    public CreateBlobTransferJobActor(IBlobTransferStateStore blobTransferStateStore)
    {
        _blobTransferStateStore = blobTransferStateStore;
        ReceiveAsync<CreateBlobTransferJobMessage.CreateBlobTransferJob>(HandleCreateBlobTransferJob);
    }

    private async Task HandleCreateBlobTransferJob(CreateBlobTransferJobMessage.CreateBlobTransferJob message)
    {
        var sender = Sender;
        var self = Self;
        var context = Context;

        _log = Context.GetLogger()
            .WithContext("ConfigurationId", message.Configuration.TaskId)
            .WithContext("ConfigurationName", message.Configuration.Name ?? "Unnamed");

        try
        {
            // The {0} placeholder is positional. The task id is also already attached as log
            // context above.
            _log.Info("Starting transfer files for task {0}", message.Configuration.TaskId);

            await _blobTransferStateStore.CreateBlobTransferJob(
                message.Configuration.TaskId,
                message.Revision,
                message.Differences);

            sender.Tell(new CreateBlobTransferJobMessage.BlobTransferJobCreated());
        }
        catch (Exception e)
        {
            // Failures are not retried here. The error text goes back to the requester, which
            // decides whether to try again.
            sender.Tell(new CreateBlobTransferJobMessage.BlobTransferJobFailed(e.Message));
        }
        finally
        {
            context.Stop(self);
        }
    }
}
