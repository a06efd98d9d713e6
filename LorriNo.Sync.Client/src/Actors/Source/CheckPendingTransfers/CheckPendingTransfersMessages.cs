/*
 * Message records for a pending-transfer check; two carry a task id, one carries nothing.
 */
namespace LorriNo.Sync.Client.Actors.Source.CheckPendingTransfers;

public static class CheckPendingTransfersMessages
{
    public sealed record CheckPendingTransfers(Guid TaskId);

    public sealed record PendingTransfersFound(Guid TaskId);

    public sealed record NoPendingTransfers;
}
