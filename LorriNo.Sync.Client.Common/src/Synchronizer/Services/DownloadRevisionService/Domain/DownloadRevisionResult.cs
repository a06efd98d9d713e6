using LorriNo.Sync.Client;
using LorriNo.Sync.Rest.v2;

namespace LorriNo.Sync.Synchronizer.Services.DownloadRevisionService.Domain;

/// <summary>
/// The server's current revision for a destination and the diffs leading to it from the asked revision.
/// </summary>
public class DownloadRevisionResult : Result<DownloadRevisionResult>
{
    public long Revision { get; set; }
    public Guid DestinationId { get; set; }
    public Diff[] Diffs { get; set; } = [];
}
