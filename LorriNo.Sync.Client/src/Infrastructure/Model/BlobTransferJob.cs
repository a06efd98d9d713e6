/*
 * Data shapes for a blob transfer job: a job keyed by task id and revision holds files, each with
 * a blob store id, hash and modification time.
 */
using LorriNo.Sync.Rest.v2;

namespace LorriNo.Sync.Client.Infrastructure.Model;

public sealed class BlobTransferJob
{
    public Guid TaskId { get; set; }

    public long Revision { get; set; }

    public ICollection<BlobTransferFile> Files { get; set; } = new List<BlobTransferFile>();
}


public sealed class BlobTransferFile
{
    public Guid Id { get; set; }

    public Guid? BlobStoreFileId { get; set; }

    public string? Hash { get; set; }

    public Guid TaskId { get; set; }

    public DateTime LastModificationTimeUtc { get; set; }
}
