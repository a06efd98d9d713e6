using System.Collections.Immutable;
using Akka.Actor;
using Akka.Event;
using LorriNo.FolderMonitor.FileSystem;
using LorriNo.FolderMonitor.Service;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;
using Microsoft.Extensions.FileSystemGlobbing;

namespace LorriNo.Sync.Client.Actors.Source.FolderScanner;

/// <summary>
/// One-shot worker: compares the task's folder with its stored LocalState and replies the changes.
/// </summary>
public sealed class FolderScannerActor : ReceiveActor
{
    private readonly ILoggingAdapter _log = Context.GetLogger();

    public FolderScannerActor(IStateStore stateStore, IScannerServiceFactory scannerServiceFactory,
        IFileSystemHelperFactoryResolver fileSystemHelperFactoryResolver, CancellationToken cancellationToken)
    {
        ReceiveAsync<FolderScannerCommands.StartScan>(async message =>
        {
            var sender = Sender;
            var self = Self;
            var context = Context;
            try
            {
                var localState = await stateStore.GetCurrentState(message.Configuration.TaskId, StateType.LocalState,
                    cancellationToken: cancellationToken);
                using var scanner = scannerServiceFactory
                    .SetDirectory(message.Configuration.FullPath(), localState.State)
                    .SetFilter(CreateMatcher(message.Configuration.Filter))
                    .SetFileSystemHelperFactory(fileSystemHelperFactoryResolver.Resolve(message.Configuration))
                    .Build();
                var differences = await scanner.ExecuteAsync(cancellationToken);
                sender.Tell(new FolderScannerCommands.FolderScanningComplete([.. differences], localState.HasReconciledWithServer));
            }
            catch (Exception e)
            {
                _log.Warning("Scanning the folder failed: {Error}", e.Message);
                sender.Tell(new FolderScannerCommands.FolderScanFailed(e.Message));
            }
            finally
            {
                context.Stop(self);
            }
        });
    }

    /// <summary>
    /// No filter, or one without globs, takes every file; without include globs every file not
    /// excluded.
    /// </summary>
    private static Matcher? CreateMatcher(Filter? filter)
    {
        if (filter?.IncludeGlobs is not { Length: > 0 } && filter?.ExcludeGlobs is not { Length: > 0 })
            return null;

        var matcher = new Matcher();
        matcher.AddIncludePatterns(filter.IncludeGlobs is { Length: > 0 } includes ? includes : ["**/*"]);
        matcher.AddExcludePatterns(filter.ExcludeGlobs ?? []);
        return matcher;
    }
}
