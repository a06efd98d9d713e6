/*
 * Entity storing diff text, keyed by id, task and state.
 */
namespace LorriNo.Sync.Client.Infrastructure.Model;

public class PendingMetadata
{
    public Guid Id { get; set; }

    public Guid TaskId { get; set; }

    public Guid StateId { get; set; }

    public string Diff { get; set; }
}
