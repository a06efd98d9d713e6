using Akka.Actor;
using Akka.Event;
using LorriNo.Sync.Client.Stores;
using Polly;

namespace LorriNo.Sync.Client.Actors.Source.CommitTransferDiff;

/// <summary>
/// One-shot worker: applies the task's deferred transfer diff to its RemoteState, retrying a
/// failed commit three times.
/// </summary>
public sealed class CommitTransferDiffActor : ReceiveActor
{
    private readonly ILoggingAdapter _log = Context.GetLogger();

    public CommitTransferDiffActor(IStateStore stateStore)
    {
        ReceiveAsync<CommitTransferDiffMessages.Commit>(async message =>
        {
            var sender = Sender;
            var self = Self;
            var context = Context;
            try
            {
                await Policy.Handle<Exception>()
                    .WaitAndRetryAsync(3, attempt => TimeSpan.FromSeconds(attempt))
                    .ExecuteAsync(() => stateStore.CommitTransferDiff(message.TaskId));
                sender.Tell(new CommitTransferDiffMessages.CommitTransferDiffCompleted());
            }
            catch (Exception e)
            {
                _log.Error(e, "Committing the transfer diff of task {TaskId} failed", message.TaskId);
                sender.Tell(new CommitTransferDiffMessages.CommitTransferDiffFailed(e.Message));
            }
            finally
            {
                context.Stop(self);
            }
        });
    }
}
