/*
 * Request and reply records for applying state differences to the blob store; both the completed
 * and the failed reply carry a list of error files.
 */
using System.Collections.Immutable;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Services.ReportService;

namespace LorriNo.Sync.Client.Actors.Source.UpdateBlobStore;

public static class UpdateBlobStoreMessages
{
    public sealed record UpdateBlobStore(ISyncConfiguration Configuration, ImmutableArray<IStateDiff> Differences);
    /// <summary>
    /// The completed reply can still list error files next to the differences it returns.
    /// </summary>
    public sealed record UpdateBlobStoreCompleted(ImmutableArray<IStateDiff> Differences, ImmutableArray<ErrorFileDto> ErrorFiles);
    /// <summary>
    /// The failed reply also keeps any error files gathered.
    /// </summary>
    public sealed record UpdateBlobStoreFailed(string Error, ImmutableArray<ErrorFileDto> ErrorFiles);
}
