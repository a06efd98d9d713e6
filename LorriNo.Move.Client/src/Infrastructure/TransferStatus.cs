/*
 * Describes how a transfer ended, built only through three factory methods since the setters are
 * private. Only TransferSuccess sets Finished to true, with Status.None and no description;
 * TransferNotStarted reports Status.NotStarted, and TransferFailure carries the caller's reason
 * and description.
 */
using LorriNo.Move.Client.Models.Enums;

namespace LorriNo.Move.Client.Infrastructure;

public class TransferStatus
{
    public bool Finished { get; private set; }
    public Status FailureReason { get; private set; }
    public string? FailureDescription { get; private set; }

    public static TransferStatus TransferSuccess()
    {
        return new TransferStatus { Finished = true, FailureReason = Status.None, FailureDescription = null };
    }

    public static TransferStatus TransferFailure(Status failureReason, string? failureDescription)
    {
        return new TransferStatus { Finished = false, FailureReason = failureReason, FailureDescription = failureDescription };
    }

    public static TransferStatus TransferNotStarted()
    {
        return new TransferStatus { Finished = false, FailureReason = Status.NotStarted, FailureDescription = null };
    }
}
