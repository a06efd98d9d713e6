/*
 * Keeps a per-task list of remote changes in the sync database and replays it in its original
 * order. StoreDiff writes each incoming Diff as a RemoteDiff numbered by its position.
 * MarkAsDownloaded flags one entry after it is fetched. LoadDiff streams the entries, sorted by
 * that number, as DownloadDiffInformation objects. ClearDiffForTask bulk-deletes a task's entries
 * under SyncContext's shared write semaphore. Each method opens its own context from the factory.
 */
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Client.Infrastructure.Model;
using LorriNo.Sync.Rest.v2;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Stores;

public sealed class SqliteRemoteDiffStore : IRemoteDiffStore
{
  private readonly ISyncContextFactory _syncContextFactory;
  private readonly ILogger<SqliteRemoteDiffStore> _logger;


  public SqliteRemoteDiffStore(ISyncContextFactory syncContextFactory, ILogger<SqliteRemoteDiffStore> logger)
  {
    _logger = logger;
    _syncContextFactory = syncContextFactory;
  }

  public async Task StoreDiff(Guid taskId, IEnumerable<Diff> diffs)
  {
    using var dbContext = _syncContextFactory.CreateSyncContext();
    long index = 0;
    // Diffs without FileInfo, such as folders, are stored with a null blob id, DateTime.MinValue
    // and size 0.
    var entities = diffs.Select(d => new RemoteDiff
    {
      ChangeType = d.ChangeType,
      IsDownloaded = false,
      IsFolder = d.IsFolder,
      Name = d.Name,
      ParentPath = d.ParentPath,
      TaskId = taskId,
      BlobStoreFileId = d.FileInfo?.BlobStoreFileId,
      FileModificationTimeUtc = d.FileInfo?.ModificationTimeUtc ?? DateTime.MinValue,
      FileSize = d.FileInfo?.Size ?? 0
    });
    foreach (var entity in entities)
    {
      // Index keeps the position in the input sequence; for example, three diffs get 0, 1 and 2,
      // which LoadDiff sorts on to restore that order.
      entity.Index = index++;
      dbContext.Context.RemoteDiffs.Add(entity);
    }

    // All entries of the call are written in a single SaveChangesAsync.
    await dbContext.Context.SaveChangesAsync();
  }

  public async Task ClearDiffForTask(Guid taskId)
  {
    using var dbContext = _syncContextFactory.CreateSyncContext();
    var connection = dbContext.Context.Database.GetDbConnection();
    await connection.OpenAsync();
    // Trenger å låse databasen med semafor siden en kan ikke klare å slette database med nedlasting samtidig.
    await SyncContext.WriteSemaphore.WaitAsync();
    try
    {

      var transaction = await connection.BeginTransactionAsync();
      await dbContext.Context.RemoteDiffs.Where(d => d.TaskId == taskId).ExecuteDeleteAsync();
      await transaction.CommitAsync();
    }
    finally
    {
      SyncContext.WriteSemaphore.Release();
    }
    
  }

  public async Task MarkAsDownloaded(Guid taskId, Diff file)
  {
    using var dbContext = _syncContextFactory.CreateSyncContext();

    var query = dbContext.Context.RemoteDiffs
      .AsQueryable()
      .Where(entity =>
        entity.TaskId == taskId &&
        entity.ParentPath == file.ParentPath &&
        entity.Name == file.Name);
    // An entry is matched by task, parent path and name; only the first match is flagged, and when
    // none exists the call returns without error.
    var entity = await query.FirstOrDefaultAsync();
    if (entity == null)
    {
      return;
    }

    entity.IsDownloaded = true;
    await dbContext.Context.SaveChangesAsync();
  }

  public async IAsyncEnumerable<DownloadDiffInformation> LoadDiff(Guid taskId)
  {
    // The context stays open until the caller finishes or disposes the async enumeration, so the
    // stream must be consumed or disposed.
    using var dbContext = _syncContextFactory.CreateSyncContext();

    var query = dbContext.Context.RemoteDiffs
      .Where(d => d.TaskId == taskId)
      .OrderBy(d => d.Index);

    await foreach (var entity in query.AsAsyncEnumerable())
    {
      var entryDto = new DownloadDiffInformation
      {
        IsFolder = entity.IsFolder,
        ChangeType = entity.ChangeType,
        Name = entity.Name,
        ParentPath = entity.ParentPath,
        IsDownloaded = entity.IsDownloaded,
        Id = entity.Id,
      };

      if (!entity.IsFolder)
      {
        // File details are filled in only for non-folders; a null blob id becomes Guid.Empty.
        entryDto.FileInfo = new FileDescription
        {
          BlobStoreFileId = entity.BlobStoreFileId ?? Guid.Empty,
          ModificationTimeUtc = DateTime.SpecifyKind(entity.FileModificationTimeUtc, DateTimeKind.Utc),
          Size = entity.FileSize,
        };

        entryDto.Hash = entity.FileKey;
      }

      yield return entryDto;
    }
  }
}
