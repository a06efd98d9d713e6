// Stands in for the Sync server (dr-sync-public-ws) that the Sync service (007) calls at the cloud's
// address, open to a client token: the reports of task errors and file errors, appended one JSON
// line each to {StoreFolder}/sync/{kind}.log (task-error, source-file-errors, destination-file-errors).
using System.Text.Json;

namespace Cloud;

public static class SyncServer
{
    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<CloudStore>();
        var logger = app.Logger;

        var api = app.MapGroup("/api/dr-sync-public-ws").AddEndpointFilter(async (context, next) =>
            store.FindByToken(context.HttpContext.Request.Headers.Authorization) == null ? Results.Unauthorized() : await next(context));

        api.MapPost("/v2/sync/report/{kind:regex(^(task-error|source-file-errors|destination-file-errors)$)}",
            (HttpRequest request, string kind, JsonElement report) =>
            {
                var installation = store.FindByToken(request.Headers.Authorization)!;
                store.Write($"sync/{kind}.log", JsonSerializer.Serialize(new { time = DateTime.UtcNow, installation.InstallationId, report }) + Environment.NewLine, append: true);
                logger.LogInformation("Sync {kind} report from {id}", kind, installation.InstallationId);
                return Results.Ok();
            });
    }
}
