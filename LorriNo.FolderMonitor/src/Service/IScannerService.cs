/*
 * Contract for a disposable scanner whose ExecuteAsync runs one scan and returns the differences
 * found as state diffs.
 */
using LorriNo.DirectoryState.Common.Operations.Diff;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LorriNo.FolderMonitor.Service
{
    public interface IScannerService : IDisposable
    {
        Task<IEnumerable<IStateDiff>> ExecuteAsync(CancellationToken stoppingToken);
    }
}
