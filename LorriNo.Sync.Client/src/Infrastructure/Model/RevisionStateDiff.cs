/*
 * Entity pairing an optional task and revision with optional diff text.
 */
namespace LorriNo.Sync.Client.Infrastructure.Model;

public class RevisionStateDiff
{
    public Guid Id { get; set; }

    public SyncTask? Task { get; set; }

    public long Revision { get; set; }

    public string? Diff { get; set; }
}
