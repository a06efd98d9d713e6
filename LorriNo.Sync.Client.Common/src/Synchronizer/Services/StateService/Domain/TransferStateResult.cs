using LorriNo.Sync.Client;

namespace LorriNo.Sync.Synchronizer.Services.StateService.Domain;

public class TransferStateResult : Result<TransferStateResult>
{
    public long Revision { get; set; }
    public Guid VersionId { get; set; }
}
