/*
 * Entity recording whether a blob transfer has started for a file.
 */
namespace LorriNo.Sync.Client.Infrastructure.Model;

public class BlobTransferState
{
    public Guid Id { get; set; }

    public bool IsStarted { get; set; }

    public SyncFile? SyncFile { get; set; }
}
