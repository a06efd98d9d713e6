// Stands in for the LanvoTec cloud's identity server and client API as the local LanvoTec client
// API (018) calls them: client tokens, unattended activation, per-service configurations, service
// endpoints, installation reports (rotating public keys, runtime information, service versions and
// status) and the client logging API.
using System.Text.Json;

namespace Cloud;

public record ActivationRequest(string ActivationCode, string InstallationName, Guid Password);

public static class LanvoTecCloud
{
    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<CloudStore>();
        var logger = app.Logger;

        app.MapPost("/identity/connect/token", (HttpRequest request) =>
        {
            var form = request.Form;
            var installation = store.Data.Installations.FirstOrDefault(i =>
                i.Password != null && i.Username.ToString() == form["username"] && i.Password == form["password"]);
            if (installation == null)
            {
                logger.LogWarning("Refused a client token for {username}", form["username"].ToString());
                return Results.BadRequest(new { error = "invalid_grant" });
            }

            return Results.Ok(new { access_token = store.Issue(installation), expires_in = 3600, token_type = "Bearer" });
        });

        app.MapPost("/api/v1/Installation/Activate", (ActivationRequest request) =>
        {
            var installation = store.Data.Installations.FirstOrDefault(i => i.ActivationCode != null && i.ActivationCode == request.ActivationCode.Trim());
            if (installation == null)
            {
                logger.LogWarning("Refused activation code {code}", request.ActivationCode.Trim());
                return Results.NotFound("Unknown activation code.");
            }

            installation.Password = request.Password.ToString();
            store.SaveActivations();
            logger.LogInformation("Activated installation {id} from {name}", installation.InstallationId, request.InstallationName);
            return Results.Ok(new { installation.InstallationId, installation.Name, installation.Username });
        });

        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            store.FindByToken(context.HttpContext.Request.Headers.Authorization) == null ? Results.Unauthorized() : await next(context));

        // Read from the data file at every request, so an edit is served at once.
        api.MapGet("/v1/Configuration/{serviceName}", (string serviceName) =>
            CloudStore.Load(app.Configuration).Data.Configurations.TryGetValue(serviceName, out var configuration)
                ? Results.Text(configuration.GetRawText(), "application/json")
                : Results.NotFound());

        api.MapGet("/v1/ServiceEndpoint/{serviceName}", (string serviceName) =>
            store.Data.ServiceEndpoints.TryGetValue(serviceName, out var endpoint) ? Results.Ok(endpoint) : Results.NotFound());

        api.MapPost("/v1/Installation/RotatingKey", (HttpRequest request, JsonElement key) =>
            Keep(request, $"keys/{key.GetProperty("keyId").GetString()}.json", key));

        api.MapPost("/v1/Installation/RuntimeInformation", (HttpRequest request, JsonElement runtimeInformation) =>
            Keep(request, "runtime-information.json", runtimeInformation));

        api.MapPost("/v1/Installation/ServiceVersion", (HttpRequest request, JsonElement version) =>
            Keep(request, $"versions/{version.GetProperty("serviceName").GetString()}.json", version));

        api.MapPost("/v1/Installation/ServiceStatus/{serviceName}", (HttpRequest request, string serviceName, JsonElement status) =>
            Keep(request, $"status/{serviceName}.json", status));

        api.MapPost("/dp-client-logging-public-api/v1/clientLogs/publish", (HttpRequest request, JsonElement logs) =>
        {
            var installation = store.FindByToken(request.Headers.Authorization)!;
            var lines = logs.GetProperty("logLines").EnumerateArray().Select(line => line.GetString() + Environment.NewLine);
            store.Write($"{installation.InstallationId}/logs/{logs.GetProperty("serviceName").GetString()}.log", string.Concat(lines), append: true);
            logger.LogInformation("Received {count} log lines from {id}", logs.GetProperty("logLines").GetArrayLength(), installation.InstallationId);
            return Results.Ok();
        });

        IResult Keep(HttpRequest request, string path, JsonElement body)
        {
            var installation = store.FindByToken(request.Headers.Authorization)!;
            store.Write($"{installation.InstallationId}/{path}", JsonSerializer.Serialize(body, CloudStore.Json));
            logger.LogInformation("Kept {path} from {id}", path, installation.InstallationId);
            return Results.Ok();
        }
    }
}
