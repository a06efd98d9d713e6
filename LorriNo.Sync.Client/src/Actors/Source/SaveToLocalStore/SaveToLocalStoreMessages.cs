using System.Collections.Immutable;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.Source.SaveToLocalStore;

public static class SaveToLocalStoreMessages
{
    public sealed record SaveToLocalStore(ISyncConfiguration Configuration, ImmutableArray<IStateDiff> Differences);

    public sealed record SaveToLocalStoreCompleted(ImmutableArray<IStateDiff> Differences);

    public sealed record SaveToLocalStoreFailed(string Error);
}
