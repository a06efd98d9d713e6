/*
 * Request, continuation, success and failure message records for a file-transfer step.
 */
using LorriNo.DirectoryState.Common.Operations.Diff;
using System.Collections.Immutable;

namespace LorriNo.Sync.Client.Actors.Source.TransferFiles;

public static class TransferFilesMessages
{
    public sealed record TransferFiles(
        ImmutableArray<IStateDiff> Differences,
        long Revision);

    public sealed record ContinueTransferFiles(
        Guid TaskId);

    /// <summary>
    /// MalwareScanPending defaults to false, so a bare TransferFilesCompleted() reports no pending
    /// scan.
    /// </summary>
    public sealed record TransferFilesCompleted(bool MalwareScanPending = false);

    public sealed record TransferFilesFailed(
        string Error);
}
