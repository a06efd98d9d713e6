/*
 * Records for waiting on a transfer job: a request with configuration and an owner actor
 * reference, and completion or failure replies.
 */
using Akka.Actor;
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.Source.TransferFiles;

public static class WaitForTransferJobCompleteMessages
{
    public sealed record WaitForTransferJobComplete(
        ISyncConfiguration Configuration,
        IActorRef Owner);

    public sealed record TransferJobComplete(
        bool MalwareScanPending = false);

    public sealed record TransferJobFailed(
        string Error);
}
