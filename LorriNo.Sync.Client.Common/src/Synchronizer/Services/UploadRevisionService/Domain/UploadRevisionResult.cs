using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client;

namespace LorriNo.Sync.Synchronizer.Services.UploadRevisionService.Domain;

/// <summary>
/// The server's current revision of a source task and the diffs leading to it from the asked revision.
/// </summary>
public class UploadRevisionResult : Result<UploadRevisionResult>
{
    public long Revision { get; set; }
    public Guid DestinationId { get; set; }
    public IEnumerable<IStateDiff> Diffs { get; set; } = [];
}
