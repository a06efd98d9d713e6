/*
 * Looks up and updates synced file records through a database context scope that each public
 * method opens from the factory and disposes on return. File states are rebuilt from a file row
 * and its task's folders. GetAllParents walks the parent chain up to the root, and BuildFileState
 * nests the file under that chain in a new EditableDirectoryState. Path lookups go through a
 * dictionary that GenerateFileLookup fills once per instance from the whole folder tree.
 * GetFilePathAndBlobStoreId bypasses the EF Core model and runs a recursive SQL query through
 * Dapper on the context's connection.
 */
using Dapper;
using LorriNo.DirectoryState.Common;
using LorriNo.Sync.Client.Common.Domain;
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Client.Infrastructure.Model;
using LorriNo.Sync.Client.Stores.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Stores;

public class SqliteFileStore : IFileStore
{
    private readonly ISyncContextFactory _syncContextFactory;
    private readonly ILogger<IFileStore> _logger;
    /// <summary>
    /// Path-to-file cache that stays null until GenerateFileLookup builds it. Once built, it is
    /// kept for the instance's lifetime, so later calls read the same dictionary whatever task id
    /// or state type they pass.
    /// </summary>
    private Dictionary<string, IExistingFileState>? _fileHashLookup = null!;

    public SqliteFileStore(ISyncContextFactory syncContextFactory, ILogger<IFileStore> logger)
    {
        _syncContextFactory = syncContextFactory;
        _logger = logger;
    }
    
    public async Task<IExistingFileState?> GetFileFromPath(Guid taskId, StateType stateType, string filePath, Dictionary<string, string>? tableLookup = null)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext(tableLookup);
        
        await GenerateFileLookup(taskId, stateType, contextScope);
        
        // The cache is still null only when GenerateFileLookup found no root folder, so the next
        // call tries to build it again.
        if (_fileHashLookup is null) 
        {
            return null;
        }
       
        if (_fileHashLookup.TryGetValue(filePath, out var value))
        {
            return value;
        }

        return null;
    }

    public async Task<IExistingFileState?> GetFileFromBlobTransferId(Guid taskId, StateType stateType,  Guid blobTransferStateId, Dictionary<string, string>? tableLookup = null)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext(tableLookup);
        
        // Loads the file and its immediate parent, but BuildFileState needs the full folder chain,
        // so all of the task's folders are loaded next.
        var blobTransferState = await contextScope.Context.BlobTransferStates
            .AsQueryable()
            .Include(i => i.SyncFile)
            .ThenInclude(i => i.Parent)
            .AsSplitQuery()
            .AsNoTracking()
            .Where(f => f.Id == blobTransferStateId)
            .FirstOrDefaultAsync();

        if (blobTransferState is null)
        {
            throw new ArgumentException($"File with id {blobTransferStateId} does not exist");
        }
        
        var folders = await contextScope.Context.SyncFolders
            .AsQueryable()
            .Include(i => i.Parent)
            .AsSingleQuery()
            .AsNoTracking()
            .Where(f => f.SyncTask.TaskId == taskId)
            .ToListAsync();
        
        
        return BuildFileState(blobTransferState.SyncFile, folders);
    }
    
    /// <summary>
    /// The id given here is matched against the file's BlobStoreFileId, not against a
    /// transfer-state row.
    /// </summary>
    public async Task<long> GetFileSizeFromBlobTransferId(Guid blobStoreFileId, Dictionary<string, string>? tableLookup = null)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext(tableLookup);
        
        var file = await contextScope.Context.Files
            .AsQueryable()
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.BlobStoreFileId == blobStoreFileId);

        if (file is null)
        {
            throw new ArgumentException($"File with id {blobStoreFileId} does not exist");
        }

        return file.Size;
    }

    public async Task<IExistingFileState?> GetFileFromFileId(Guid fileId, Dictionary<string, string>? tableLookup = null)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext(tableLookup);
        
        var file = await contextScope.Context.Files
            .AsQueryable()
            .Include(i => i.Parent)
            .Include(i => i.Task)
            .AsSplitQuery()
            .AsNoTracking()
            .Where(f => f.Id == fileId)
            .FirstOrDefaultAsync();

        if (file is null)
        {
            throw new ArgumentException($"File with id {fileId} does not exist");
        }

        var folders = await contextScope.Context.SyncFolders
            .AsQueryable()
            .Include(i => i.Parent)
            .AsSingleQuery()
            .AsNoTracking()
            .Where(f => f.SyncTask.TaskId == file.Task.TaskId)
            .ToListAsync();
        
        return BuildFileState(file, folders);
    }
    
    private IExistingFileState BuildFileState(SyncFile file, IEnumerable<SyncFolder> folders)
    {
        var result = new DefaultFileState(file.Name)
        {
            Size = file.Size,
            BlobStoreFileId = file.BlobStoreFileId,
            LastModificationTimeUtc = file.ChangedAt.UtcDateTime,
            Hash = file.Hash
        };
        
        var parents = new List<SyncFolder>();
        GetAllParents(file.Parent.Id, folders, parents);
        
        var dirState = new EditableDirectoryState();
        var parentState = dirState;
            
        // Adds folders from the top down so the file lands at its nested path. With parents
        // [C, B, A], A, B and then C are added.
        for (var i = parents.Count - 1; i >= 0; i--)
        {
            parentState = parentState.AddOrUpdateFolder(parents.ElementAt(i).Name);
        }
            
        // The file state is returned rather than the directory tree; the tree is reachable only
        // through the file it was attached to.
        parentState.AddOrUpdateFile(result);

        return result;
    }
    
    /// <summary>
    /// Adds folders to chain from the nearest parent upward and stops at the folder with no parent,
    /// so the root is never added. Example: a file in /A/B gives chain [B, A]. The recursion also
    /// stops when an id is not among folders.
    /// </summary>
    private void GetAllParents(Guid parentId, IEnumerable<SyncFolder> folders, List<SyncFolder> chain)
    {
        var parentFolder = folders.Where(folder => folder.Id == parentId).FirstOrDefault();
        if (parentFolder?.Parent is null)
        {
            return;
        }
        chain.Add(parentFolder);
        GetAllParents(parentFolder.Parent.Id, folders, chain);
    }
    
    public async Task UpdateBlobStoreFileIdFromBlobTransferStateId(Guid blobTransferStateId, Guid blobStoreFileId, Dictionary<string, string>? tableLookup = null)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext(tableLookup);
        
        // The query is tracked (no AsNoTracking), so changing SyncFile below is what
        // SaveChangesAsync writes back.
        var blobTransferState = await contextScope.Context.BlobTransferStates
            .AsQueryable()
            .Include(i => i.SyncFile)
            .AsSingleQuery()
            .Where(f => f.Id == blobTransferStateId)
            .FirstOrDefaultAsync();
        
        blobTransferState.SyncFile.BlobStoreFileId = blobStoreFileId;
        
        await contextScope.Context.SaveChangesAsync();
    }
    
    public async Task UpdateBlobStoreFileIdFromFileId(Guid fileId, Guid blobStoreFileId, Dictionary<string, string>? tableLookup = null)
    {
        using var contextScope = _syncContextFactory.CreateSyncContext(tableLookup);
        
        // The query is tracked so that the assignment below is persisted by SaveChangesAsync.
        var file = await contextScope.Context.Files
            .AsQueryable()
            .Where(f => f.Id == fileId)
            .FirstOrDefaultAsync();
        
        file.BlobStoreFileId = blobStoreFileId;
        
        await contextScope.Context.SaveChangesAsync();
    }
    
    public async Task<ICollection<KeyValuePair<string, Guid>>> GetFilePathAndBlobStoreId(Guid taskId, CancellationToken cancellationToken = default)
    {
        // The recursive CTE starts with one row per file of the task's DestinationState revision
        // at ordr 0. It then climbs parent folders, carrying the file's owner id and
        // BlobStoreFileId and raising ordr by one per level. Grouping by owner joins the names
        // highest ordr first, giving the top folder first and the file name last, separated by
        // '/'. SUBSTR from position 2 drops the first character of that joined string.
        const string getFilesCommand =
            """
            WITH RECURSIVE folders AS (
            	SELECT sf.Id as owner, sf.ParentId, sf.name, sf.BlobStoreFileId, 0 AS ordr
            	FROM SyncFile sf
            	INNER JOIN SyncTask st ON st.Id = sf.TaskId
            	WHERE st.TaskId = @taskId AND st.RevisionStateType = 'DestinationState'
            	UNION ALL
            	SELECT f.owner, sf.ParentId, sf.name, f.BlobStoreFileId, f.ordr + 1
            	FROM SyncFolder sf
            	JOIN folders AS f ON sf.Id = f.ParentId
            )
            SELECT SUBSTR(GROUP_CONCAT(name, '/' ORDER BY ordr DESC), 2) AS full_path, BlobStoreFileId
            FROM folders
            GROUP BY owner
            """;

        var dynParams = new DynamicParameters();
        dynParams.Add("taskId", taskId);

        // No table lookup is passed, so the factory's default table mapping applies.
        using var contextScope = _syncContextFactory.CreateSyncContext();

        var files = await contextScope.Context.Database.GetDbConnection().QueryAsync<(string path, string blobStoreFileId)>(
            new CommandDefinition(getFilesCommand, dynParams, flags: CommandFlags.Buffered,
                cancellationToken: cancellationToken));
        
        // Guid.Parse throws on a null or non-GUID value, so one such row fails the whole call.
        return files.Select(r => new KeyValuePair<string, Guid>(r.path, Guid.Parse(r.blobStoreFileId))).ToList();
    }
    
    private async Task GenerateFileLookup(Guid taskId, StateType stateType, ISyncContextScope contextScope)
    {
        if (_fileHashLookup is not null)
        {
            return; //already generated
        }
        
        var syncTask = await contextScope.Context.GetOrCreateSyncTask(taskId, stateType);
        var root = await contextScope.Context.SyncTasks
            .AsQueryable()
            .Where(f => f.TaskId == taskId
                        && f.RevisionStateType == stateType)
            .Select(t => t.Root)
            .FirstOrDefaultAsync();
        
        // The root is loaded a second time so that its Files are included.
        root = await contextScope.Context.SyncFolders
            .AsQueryable()
            .Include(f => f.Files)
            .Where(f => f.Id == root.Id)
            .FirstOrDefaultAsync();
        
        if (root is null)
        {
            return;
        }
        
        var rootState = new EditableDirectoryState();
        
        // Every folder of the task is loaded with files and parents in one untracked query, and
        // the tree is linked in memory instead of through further queries.
        var folders = await contextScope.Context.SyncFolders
            .AsQueryable()
            .Include(i => i.Files)
            .Include(i => i.Parent)
            .AsNoTracking()
            .Where(f => f.SyncTask.TaskId == taskId)
            .ToListAsync();
        
        root.Folders = FillRecursive(folders, root.Id).ToList();

        root.BuildState(rootState);
        
        // ToDictionary throws ArgumentException if two files share a FullPath, and in that case
        // the cache stays null.
        _fileHashLookup = Iterate(rootState).ToDictionary(k => k.path, v => v.file);
    }
    
    /// <summary>
    /// Walks the tree depth-first and lazily, yielding a directory's own files before descending
    /// into its subdirectories.
    /// </summary>
    private IEnumerable<(string path, IExistingFileState file)> Iterate(IDirectoryState state)
    {
        foreach (var file in state.Files)
        {
            yield return (file.FullPath, file);
        }

        foreach (var directory in state.Directories)
        {
            foreach (var file in Iterate(directory))
            {
                yield return file;
            }
        }
    }

    /// <summary>
    /// For each folder, returns the folders whose Parent.Id equals parent and fills their Folders
    /// the same way, rescanning the full list at each level. Example: with A under root R and B
    /// under A, FillRecursive(R) returns [A] with A.Folders = [B] and B.Folders empty.
    /// </summary>
    private static IEnumerable<SyncFolder> FillRecursive(IEnumerable<SyncFolder> list, Guid parent)
    {
        var folders = list.Where(x => x.Parent is not null && x.Parent.Id == parent).ToList();

        foreach (var folder in folders)
        {
            folder.Folders = FillRecursive(list, folder.Id).ToList();
        }

        return folders;
    }
}
