/*
 * Holds one diff as text with its revision and version id, owned by a SyncTask.
 */
using System;

namespace LorriNo.Sync.Client.Infrastructure.Model;

public class TransferDiff
{
    public Guid Id { get; set; }
    public SyncTask? Task { get; set; }
    public long Revision { get; set; }
    public Guid VersionId { get; set; } 
    public string? Diff { get; set; }
}
