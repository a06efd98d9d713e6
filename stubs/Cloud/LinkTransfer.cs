// Stands in for LinkTransfer, a local service of the gateway in the real product (served here by this
// program): POST /api/transfertask takes a body to send ashore, described by its Garrato-Transfer-*
// headers (Version, Topic, MIME, Carrier-...). Each one is kept under the store folder as
// linktransfer/{topic}/{time}-{id}.txt: the Garrato-Transfer-* headers, a blank line, then the body.
namespace Cloud;

public static class LinkTransfer
{
    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<CloudStore>();

        app.MapPost("/api/transfertask", async (HttpRequest request) =>
        {
            var headers = request.Headers.Where(h => h.Key.StartsWith("Garrato-Transfer-", StringComparison.OrdinalIgnoreCase))
                .Select(h => $"{h.Key}: {h.Value}{Environment.NewLine}");
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            var topic = Path.GetFileName(request.Headers["Garrato-Transfer-Topic"].ToString());
            var path = $"linktransfer/{(topic == "" ? "none" : topic)}/{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.txt";
            store.Write(path, string.Concat(headers) + Environment.NewLine + body);
            app.Logger.LogInformation("Kept {path}", path);
            return Results.Ok();
        });
    }
}
