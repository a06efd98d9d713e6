/*
 * Holds one source task's working data: configuration and cancellation token fixed at creation,
 * plus mutable diff results, pending state id, server reconciliation flag and error files.
 */
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Services.ReportService;

namespace LorriNo.Sync.Client.Actors.Source;

public sealed class SourceTaskData : ISourceTaskData
{
    public ISyncConfiguration Configuration { get; init; }

    public CancellationToken CancellationToken { get; init; }

    public ImmutableArray<IStateDiff> Differences { get; set; }
    public Guid? PendingStateId { get; set; }

    public bool HasReconciledWithServer { get; set; } = false;
    /// <summary>
    /// Starts as Empty rather than default, so it can be enumerated before any error is added.
    /// </summary>
    public ImmutableArray<ErrorFileDto> ErrorFiles { get; set; } =
        ImmutableArray<ErrorFileDto>.Empty;
}
