// Stands in for the LanvoTec cloud's LiveLink: the SignalR hub installations listen on
// ({LiveLinkUrl}LiveLink, server-to-client method "Notify", MessagePack), open to a client token,
// and a route that sends a topic to the connected installations: POST /notify with
// {"topic", "message", "serviceNames": [...] (optional), "installationId" (optional, else all)}.
using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;

namespace Cloud;

public class NotifyDto
{
    public string? Topic { get; set; }
    public string? Message { get; set; }
    public List<string>? ServiceNames { get; set; }
}

public record NotifyRequest(string Topic, string? Message, List<string>? ServiceNames, Guid? InstallationId);

public class LiveLinkHub : Hub
{
}

/// <summary>
/// The hub takes a client token (Authorization header or access_token query); the installation id
/// becomes the connection's user.
/// </summary>
public class LiveLinkAuthentication
{
    private readonly RequestDelegate _next;

    public LiveLinkAuthentication(RequestDelegate next)
    {
        _next = next;
    }

    public Task Invoke(HttpContext context, CloudStore store)
    {
        if (!context.Request.Path.StartsWithSegments("/LiveLink"))
        {
            return _next(context);
        }

        var installation = store.FindByToken(context.Request.Headers.Authorization.FirstOrDefault() ?? context.Request.Query["access_token"]);
        if (installation == null)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return Task.CompletedTask;
        }

        context.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, installation.InstallationId.ToString()) }, "token"));
        return _next(context);
    }
}

public static class LiveLink
{
    public static void Map(WebApplication app)
    {
        app.MapHub<LiveLinkHub>("/LiveLink");

        app.MapPost("/notify", async (NotifyRequest request, IHubContext<LiveLinkHub> hub) =>
        {
            var clients = request.InstallationId == null ? hub.Clients.All : hub.Clients.User(request.InstallationId.ToString()!);
            await clients.SendAsync("Notify", new NotifyDto { Topic = request.Topic, Message = request.Message, ServiceNames = request.ServiceNames });
            app.Logger.LogInformation("Sent {topic} to {installation}", request.Topic, request.InstallationId?.ToString() ?? "all installations");
            return Results.Ok();
        });
    }
}
