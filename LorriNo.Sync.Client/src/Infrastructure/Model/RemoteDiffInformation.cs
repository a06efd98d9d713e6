/*
 * Entity tying a task and revision to a destination id.
 */
namespace LorriNo.Sync.Client.Infrastructure.Model;

public class RemoteDiffInformation
{
    public Guid Id { get; set; }

    public Guid TaskId { get; set; }

    public long Revision { get; set; }

    public Guid DestinationId { get; set; }
}
