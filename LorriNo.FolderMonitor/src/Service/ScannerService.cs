/*
 * Compares a folder's current contents with a stored directory state. ExecuteAsync builds a fresh
 * tree through a newly created helper, diffs the stored state against it and returns those diffs.
 * It returns an empty sequence when nothing changed or the scan failed. Samba errors propagate,
 * cancellation is absorbed without logging, and any other exception only logs a warning. The
 * stored state is never replaced in this class, so every run diffs against the same baseline.
 */
using LanvoTec.IO.FileSystem;
using LorriNo.DirectoryState.Common;
using LorriNo.FolderMonitor.FileSystem;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StateDiffs = LorriNo.DirectoryState.Common.Operations.Diff.IStateDiff;

namespace LorriNo.FolderMonitor.Service
{
    public sealed class ScannerService : IScannerService
    {
        private readonly ILogger _logger;
        private readonly string _fileSystemPath;
        private readonly Matcher _matcher;
        private IDirectoryState _directoryState;
        private readonly IFileSystemHelperFactory _fileSystemHelperFactory;

        internal ScannerService(
            ILogger logger,
            string fileSystemPath,
            IDirectoryState directoryState,
            IFileSystemHelperFactory fileSystemHelperFactory,
            Matcher matcher)
        {
            _fileSystemHelperFactory = fileSystemHelperFactory;
            _logger = logger;
            _fileSystemPath = fileSystemPath;
            _directoryState = directoryState;
            _matcher = matcher;
        }

        public async Task<IEnumerable<StateDiffs>> ExecuteAsync(CancellationToken stoppingToken)
        {
            var previousState = _directoryState;
            IDirectoryState? currentState = null;

            try
            {
                (currentState, var elapsed) = await GetCurrentState(stoppingToken);
                // The cast truncates, so 12.7 ms is logged as 12.
                _logger.LogTrace("Getting current state took {Elapsed} ms", (long)elapsed.TotalMilliseconds);
            }
            catch (LanvoTec.IO.FileSystem.Samba.Samba2Exception)
            {
                // Fatal error, no point in continuing.  Re-throw.
                throw;
            }
            catch (OperationCanceledException)
            {
                // Canceled by stop request, do not warn
            }
            catch (Exception e)
            {
                // Something went wrong with the iteration of current state that wasn't the root directory not being mounted
                _logger.LogWarning("Unexpected exception: " + e.Message + ". Suspending activities for 5 seconds.");
            }


            // A null currentState means the scan threw or was cancelled, which gives an empty
            // result instead of a diff against nothing.
            if (currentState != null && previousState.Diff(currentState).Any())
            {
                return _directoryState.Diff(currentState);
            }

            return Enumerable.Empty<StateDiffs>();
        }

        private async Task<(IDirectoryState, TimeSpan)> GetCurrentState(CancellationToken cancellationToken)
        {
            // Timing covers only population; if Populate throws, no elapsed time is returned.
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            var currentState = new FileSystemDirectoryState(_matcher);
            // A new helper is made for each scan and disposed in finally whether Populate succeeds
            // or throws; the null check covers a factory that returns null.
            var fileSystemHelper = _fileSystemHelperFactory.Create();
            try
            {
                // Passing true lets the root folder be created when it is missing; subfolders are
                // never created.
                await currentState.Populate(_fileSystemPath, fileSystemHelper, true, cancellationToken);
                stopwatch.Stop();
                return (currentState, stopwatch.Elapsed);
            }
            finally
            {
                if (fileSystemHelper != null)
                {
                    await fileSystemHelper.DisposeAsync();
                }
            }
        }


        /// <summary>
        /// Holds nothing to release; helpers are disposed per scan in GetCurrentState.
        /// </summary>
        public void Dispose() {
        }
    }
}
