using System;
using System.Threading.Tasks;

namespace LorriNo.Sync.Client.Stores;

/// <summary>
/// Store and manage information about the current revision
/// needed for downloading that revisions diff.
/// </summary>
public interface IRemoteDiffInformationStore
{
    /// <summary>
    /// The revision and destination are kept per task so that the revision's diff can be downloaded
    /// later.
    /// </summary>
    Task StoreDiffInformation(Guid taskId, long revision, Guid destinationId);

    /// <summary>
    /// The revision and destination come back as a tuple, the same pair stored by
    /// StoreDiffInformation.
    /// </summary>
    Task<(long Revision, Guid DestinationId)> LoadDiffInformation(Guid taskId);
    
    Task DeleteDiffInformation(Guid taskId);
}
