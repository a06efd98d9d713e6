using LorriNo.Sync.Synchronizer.Services.StateService.Domain;

namespace LorriNo.Sync.Synchronizer.Services.StateService;

public interface IStateService
{
    /// <summary>
    /// Sends the diffs of a new source state; the result holds the revision and version it became.
    /// </summary>
    Task<TransferStateResult> TransferState(Guid taskId, Guid stateId, List<TransmissionStateDiff> differences);
}
