/*
 * Stores, per task id, one row in the sync database holding a revision and a destination id, and
 * opens a fresh context from the injected factory on each call. StoreDiffInformation inserts or
 * updates that row by task id. LoadDiffInformation reads it back, returning a fixed pair when no
 * row exists. DeleteDiffInformation removes it while holding the write semaphore that SyncContext
 * shares.
 */
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Client.Infrastructure.Model;
using Microsoft.EntityFrameworkCore;

namespace LorriNo.Sync.Client.Stores;

public class SqliteRemoteDiffInformationStore : IRemoteDiffInformationStore
{
  private readonly ISyncContextFactory _syncContextFactory;

  public SqliteRemoteDiffInformationStore(ISyncContextFactory syncContextFactory)
  {
    _syncContextFactory = syncContextFactory;
  }


  public async Task StoreDiffInformation(Guid taskId, long revision, Guid destinationId)
  {
    using var dbContext = _syncContextFactory.CreateSyncContext();

    var persistedItem = await dbContext.Context.RemoteDiffInformation.AsQueryable()
      .Where(di => di.TaskId == taskId).FirstOrDefaultAsync();

    // Records whether a row was found, so only a newly built entity is added; a found entity is
    // already tracked, and SaveChangesAsync writes its changed fields.
    var exists = true;
    if (persistedItem == null)
    {
      exists = false;
      persistedItem = new RemoteDiffInformation
      {
        TaskId = taskId
      };
    }

    persistedItem.Revision = revision;
    persistedItem.DestinationId = destinationId;

    if (!exists)
    {
      dbContext.Context.RemoteDiffInformation.Add(persistedItem);
    }

    await dbContext.Context.SaveChangesAsync();
  }

  public async Task<ValueTuple<long, Guid>> LoadDiffInformation(Guid taskId)
  {
    using var dbContext = _syncContextFactory.CreateSyncContext();

    var persistedItem = await dbContext.Context.RemoteDiffInformation.AsQueryable()
      .Where(di => di.TaskId == taskId).FirstOrDefaultAsync();

    if (persistedItem == null)
    {
      // A missing row gives revision -1 and an empty destination id instead of null or an
      // exception.
      return (-1, Guid.Empty);
    }
    
    return (persistedItem.Revision, persistedItem.DestinationId);
  }

  public async Task DeleteDiffInformation(Guid taskId)
  {
    //Database has to be protection otherwise it will blocked.
    await SyncContext.WriteSemaphore.WaitAsync();
    try
    {
      using var dbContext = _syncContextFactory.CreateSyncContext();
      var connection = dbContext.Context.Database.GetDbConnection();
      await connection.OpenAsync();
      var transaction = await connection.BeginTransactionAsync();
      await dbContext.Context.RemoteDiffInformation.Where(di => di.TaskId == taskId).ExecuteDeleteAsync();
      await transaction.CommitAsync();
    }
    finally
    {
      // Released in finally so a failed delete cannot leave the semaphore held and block every
      // later writer.
      SyncContext.WriteSemaphore.Release();
    }
  }
}
