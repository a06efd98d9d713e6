/*
 * Answers one question for one task: whether the blob transfer store still has transfers in
 * progress. It replies PendingTransfersFound when it does and NoPendingTransfers otherwise, then
 * stops itself. Any failure or cancellation also yields NoPendingTransfers, so the caller carries
 * on with the normal scan instead of waiting on an error.
 */
using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Stores;

namespace LorriNo.Sync.Client.Actors.Source.CheckPendingTransfers
{
    public class CheckPendingTransfersActor : ReceiveActor
    {
        private readonly IBlobTransferStateStore _blobTransferStateStore;
        private readonly CancellationToken _cancellationToken;
        private readonly Akka.Event.ILoggingAdapter _log = Akka.Event.Logging.GetLogger(Context);

        public CheckPendingTransfersActor(IBlobTransferStateStore blobTransferStateStore, CancellationToken cancellationToken)
        {
            _blobTransferStateStore = blobTransferStateStore;
            _cancellationToken = cancellationToken;

            ReceiveAsync<CheckPendingTransfersMessages.CheckPendingTransfers>(HandleCheckPendingTransfers);
        }

        private async Task HandleCheckPendingTransfers(CheckPendingTransfersMessages.CheckPendingTransfers message)
        {
            var sender = Sender;
            var self = Self;
            var context = Context;
            try
            {
                // The task id comes from the message, so one actor instance can serve any task,
                // but it handles only a single request.
                var isTransferring = await _blobTransferStateStore.IsTransferringBlobsAsync(message.TaskId, _cancellationToken);
                if (isTransferring)
                {
                    _log.Info("Pending blob transfers found for task {TaskId}, skipping to transfer resumption", message.TaskId);
                    sender.Tell(new CheckPendingTransfersMessages.PendingTransfersFound(message.TaskId));
                }
                else
                {
                    sender.Tell(new CheckPendingTransfersMessages.NoPendingTransfers());
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not reported as a failure. The caller gets the same reply as
                // "nothing pending" and proceeds with a normal scan.
                sender.Tell(new CheckPendingTransfersMessages.NoPendingTransfers());
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "Failed to check pending transfers for task {TaskId}, continuing with normal scan", message.TaskId);
                sender.Tell(new CheckPendingTransfersMessages.NoPendingTransfers());
            }
            finally
            {
                // Stopping in finally covers every path, including both catch branches, so the
                // actor always sends exactly one reply and then terminates.
                context.Stop(self);
            }
        }
    }
}
