// Stands in for the LanvoTec cloud's endpoint security client API (es-client-public-api) as the
// endpoint security client (002) calls it, open to a client token, under the path the data file
// gives for es-client-public-api: the client configuration (configurations.GarratoEndpointSecurity,
// read from the data file at every request, so an edit is served at once) and the reports, kept under
// the store folder in {installationId}/endpoint-security/: client-registration.json,
// agent-status.json, network-information.json, port-status.json and deployment-status.log (one line
// per status). Also the download host of the ESET installers: GET and HEAD /eset/{fileName} serve the
// files put into the store folder's eset/, with ranges.
using System.Text.Json;

namespace Cloud;

public static class EndpointSecurityApi
{
    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<CloudStore>();
        var logger = app.Logger;
        var dataFile = Path.GetFullPath(app.Configuration["DataFile"]!);
        var path = store.Data.ServiceEndpoints.TryGetValue("es-client-public-api", out var url) ? new Uri(url).AbsolutePath.TrimEnd('/') : "/es-client-public-api";

        var api = app.MapGroup(path + "/api").AddEndpointFilter(async (context, next) =>
            store.FindByToken(context.HttpContext.Request.Headers.Authorization) == null ? Results.Unauthorized() : await next(context));

        api.MapGet("/v1/Installation/ClientConfiguration", () =>
            JsonSerializer.Deserialize<CloudData>(File.ReadAllText(dataFile), CloudStore.Json)!.Configurations
                .TryGetValue("GarratoEndpointSecurity", out var configuration)
                ? Results.Text(configuration.GetRawText(), "application/json")
                : Results.NotFound());

        api.MapPost("/v1/Installation/ClientRegistration", (HttpRequest request, JsonElement clientInfo) =>
            Keep(request, "client-registration.json", clientInfo));

        api.MapPost("/v2/ClientStatus/RemoteAgentStatus", (HttpRequest request, JsonElement status) =>
            Keep(request, "agent-status.json", status));

        api.MapPost("/v2/Installation/ClientDeploymentStatus", (HttpRequest request, JsonElement status) =>
            Keep(request, "deployment-status.log", status, append: true));

        api.MapPost("/v1/Installation/ClientNetwork/NetworkInformation", (HttpRequest request, JsonElement networkInformation) =>
            Keep(request, "network-information.json", networkInformation));

        api.MapPost("/v1/Installation/ClientPortStatus", (HttpRequest request, JsonElement portStatus) =>
            Keep(request, "port-status.json", portStatus));

        app.MapMethods("/eset/{fileName}", ["GET", "HEAD"], (string fileName) =>
        {
            var file = Path.Combine(store.Folder, "eset", Path.GetFileName(fileName));
            return File.Exists(file) ? Results.File(file, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
        });

        IResult Keep(HttpRequest request, string name, JsonElement body, bool append = false)
        {
            var installation = store.FindByToken(request.Headers.Authorization)!;
            var text = append ? JsonSerializer.Serialize(body) + Environment.NewLine : JsonSerializer.Serialize(body, CloudStore.Json);
            store.Write($"{installation.InstallationId}/endpoint-security/{name}", text, append);
            logger.LogInformation("Kept {name} from {id}", name, installation.InstallationId);
            return Results.Ok();
        }
    }
}
