/*
 * Request and reply records for creating a blob transfer job from state differences at a given
 * revision, with separate success and failure replies.
 */
using System.Collections.Immutable;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.Source.TransferFiles;

public static class CreateBlobTransferJobMessage
{
    public sealed record CreateBlobTransferJob(ISyncConfiguration Configuration, long Revision, ImmutableArray<IStateDiff> Differences);

    public sealed record BlobTransferJobCreated();

    /// <summary>
    /// The failure reply carries only an error text.
    /// </summary>
    public sealed record BlobTransferJobFailed(string Error);
}
