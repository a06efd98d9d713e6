using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace LorriNo.Sync.Client.Infrastructure.Interceptors;

/// <summary>
/// Rewrites the table names of a command by the context's TempTableNames.
/// </summary>
public class ReplaceTableNameInterceptor : DbCommandInterceptor
{
    public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result)
    {
        Replace(command, eventData);
        return result;
    }

    public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
    {
        Replace(command, eventData);
        return ValueTask.FromResult(result);
    }

    public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result)
    {
        Replace(command, eventData);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Replace(command, eventData);
        return ValueTask.FromResult(result);
    }

    private static void Replace(DbCommand command, CommandEventData eventData)
    {
        if (eventData.Context is not SyncContext { TempTableNames.Count: > 0 } context)
            return;

        foreach (var (table, replacement) in context.TempTableNames)
        {
            command.CommandText = command.CommandText.Replace($"\"{table}\"", $"\"{replacement}\"");
        }
    }
}
