using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace LorriNo.Sync.Client.Infrastructure.Interceptors;

/// <summary>
/// Sets the per-connection pragmas on every opened connection; the journal mode (WAL) is kept in
/// the database file itself.
/// </summary>
public class SqlitePragmaConnectionInterceptor : DbConnectionInterceptor
{
    private const string Pragmas = "PRAGMA synchronous = NORMAL; PRAGMA busy_timeout = 30000;";

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        using var command = connection.CreateCommand();
        command.CommandText = Pragmas;
        command.ExecuteNonQuery();
    }

    public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = Pragmas;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
