using LorriNo.DirectoryState.Common;
using LorriNo.Sync.Client.Common;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Actors.Destination;

public interface IFolderStateWriter
{
    Task<IEnumerable<FolderStateWriterResult>> ApplyState(ISyncConfiguration configuration, IDirectoryState newState,
        IReadOnlyCollection<FolderStructureItem> folderStructureItems, IRetrieveService retrieveService, ILogger logger,
        CancellationToken cancellationToken);
}
