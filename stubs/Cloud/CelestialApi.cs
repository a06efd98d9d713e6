// Stands in for the LanvoTec cloud's Celestial API (cc-client-public-api) as the Celestial client
// services (019) call it, open to a client token: remote terminal sessions (ready, output, stopped,
// the installation's active sessions, its clock) and chunked file transfer both ways, with ranges
// and MD5 hashes checked. A session and the file it offers for download come from
// POST /celestial/offer?fileName=NAME with the file as body; it answers "{sessionId} {fileId} {fileName} {size}".
// Kept under the store folder: celestial/{sessionId}/session.json, output.txt, files/{fileId}/{file name}
// (offered or uploaded) and files/{fileId}.json (verification and completion).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;

namespace Cloud;

public record TransferCompletion(bool IsSuccess, string? FailureReason, string? FilePath);

public static class CelestialApi
{
    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<CloudStore>();
        var logger = app.Logger;
        var root = Path.Combine(store.Folder, "celestial");
        var gate = new object();

        app.MapPost("/celestial/offer", async (HttpRequest request, string fileName) =>
        {
            var (sessionId, fileId) = (Guid.NewGuid(), Guid.NewGuid());
            var file = new FileInfo(Path.Combine(root, $"{sessionId}/files/{fileId}", Path.GetFileName(fileName)));
            file.Directory!.Create();
            await using (var stream = file.Create())
            {
                await request.Body.CopyToAsync(stream);
            }

            Update(sessionId, "session.json", session => session["state"] = "Pending");
            logger.LogInformation("Session {session} offers {file} as {fileId}", sessionId, file.Name, fileId);
            return Results.Text($"{sessionId} {fileId} {file.Name} {new FileInfo(file.FullName).Length}");
        });

        var api = app.MapGroup("/cc-client-public-api/api/v1").AddEndpointFilter(async (context, next) =>
        {
            var request = context.HttpContext.Request;
            if (store.FindByToken(request.Headers.Authorization) == null)
            {
                return Results.Unauthorized();
            }

            return request.RouteValues.TryGetValue("sessionId", out var id) && !File.Exists(Path.Combine(root, $"{id}/session.json"))
                ? Results.NotFound("Unknown session.")
                : await next(context);
        });

        api.MapPost("/Session/{sessionId:guid}/RemoteTerminal", (HttpRequest request, Guid sessionId) =>
            Update(sessionId, "session.json", session =>
            {
                session["state"] = "Ready";
                session["installationId"] = store.FindByToken(request.Headers.Authorization)!.InstallationId;
            }));

        api.MapPost("/Session/{sessionId:guid}/RemoteTerminal/:Data", (Guid sessionId, [FromBody] string data) =>
        {
            lock (gate)
            {
                File.AppendAllText(Path.Combine(root, $"{sessionId}/output.txt"), data);
            }

            return Results.Ok();
        });

        api.MapPost("/Session/{sessionId:guid}/RemoteTerminal/:Stop", (Guid sessionId, [FromBody] string reason) =>
            Update(sessionId, "session.json", session =>
            {
                session["state"] = "Stopped";
                session["reason"] = reason;
            }));

        api.MapPut("/RemoteTerminal", (HttpRequest request, [FromBody] List<Guid> sessionIds) =>
            Keep(request, "active-sessions.json", sessionIds));

        api.MapPost("/ClientTime", (HttpRequest request, [FromBody] DateTime utcTime) =>
            Keep(request, "client-time.json", new { utcTime, receivedAt = DateTime.UtcNow }));

        api.MapGet("/Session/{sessionId:guid}/RemoteTerminal/File/{fileId:guid}", (HttpRequest request, Guid sessionId, Guid fileId) =>
        {
            var file = FindFile(sessionId, fileId);
            if (file == null)
            {
                return Results.NotFound();
            }

            var ranges = request.GetTypedHeaders().Range?.Ranges;
            var range = ranges?.Count == 1 ? ranges.First() : null;
            if (range?.From is not long from || range.To is not long to || from > to || to >= file.Length)
            {
                logger.LogWarning("Refused range {range} of {file} ({length} bytes)", request.Headers.Range.ToString(), file.Name, file.Length);
                return Results.StatusCode(StatusCodes.Status416RangeNotSatisfiable);
            }

            return Results.File(file.FullName, "application/octet-stream", enableRangeProcessing: true);
        });

        api.MapPost("/Session/{sessionId:guid}/RemoteTerminal/File/{fileId:guid}", async (HttpRequest request, Guid sessionId, Guid fileId) =>
        {
            var name = Path.GetFileName(request.Headers["X-File-Name"].ToString());
            var range = request.GetTypedHeaders().ContentRange;
            if (name.Length == 0 || range is not { From: long from, To: long to, Length: long length } || from > to || to >= length
                || request.ContentLength != to - from + 1)
            {
                logger.LogWarning("Refused chunk {range} of {file}", range?.ToString(), name);
                return Results.BadRequest("A file name, a Content-Range within the file and a matching Content-Length are needed.");
            }

            var file = new FileInfo(Path.Combine(root, $"{sessionId}/files/{fileId}", name));
            if (FindFile(sessionId, fileId) is { } other && other.Name != name)
            {
                return Results.Conflict($"File {fileId} is {other.Name}.");
            }

            file.Directory!.Create();
            await using var stream = new FileStream(file.FullName, FileMode.OpenOrCreate, FileAccess.Write);
            stream.SetLength(length);
            stream.Seek(from, SeekOrigin.Begin);
            await request.Body.CopyToAsync(stream);
            return Results.Ok();
        });

        api.MapPost("/Session/{sessionId:guid}/RemoteTerminal/File/{fileId:guid}/:Verify", (Guid sessionId, Guid fileId, [FromBody] string md5Hash) =>
        {
            var file = FindFile(sessionId, fileId);
            if (file == null)
            {
                return Results.NotFound();
            }

            string hash;
            using (var stream = file.OpenRead())
            {
                hash = Convert.ToHexStringLower(MD5.HashData(stream));
            }

            var verified = hash.Equals(md5Hash, StringComparison.OrdinalIgnoreCase);
            Update(sessionId, $"files/{fileId}.json", transfer => transfer["verified"] = verified);
            logger.LogInformation("{file} of session {session}: hash {hash} {result}", file.Name, sessionId, md5Hash, verified ? "verified" : "does not match");
            return verified ? Results.Ok() : Results.Conflict("The MD5 hash does not match the file.");
        });

        api.MapPost("/Session/{sessionId:guid}/RemoteTerminal/File/{fileId:guid}/:Complete", (Guid sessionId, Guid fileId, TransferCompletion completion) =>
        {
            logger.LogInformation("File {fileId} of session {session}: {result} {reason}", fileId, sessionId,
                completion.IsSuccess ? "completed" : "failed", completion.FailureReason);
            return Update(sessionId, $"files/{fileId}.json", transfer =>
            {
                transfer["isSuccess"] = completion.IsSuccess;
                transfer["failureReason"] = completion.FailureReason;
                transfer["filePath"] = completion.FilePath;
            });
        });

        FileInfo? FindFile(Guid sessionId, Guid fileId)
        {
            var folder = new DirectoryInfo(Path.Combine(root, $"{sessionId}/files/{fileId}"));
            return folder.Exists ? folder.GetFiles().SingleOrDefault() : null;
        }

        IResult Update(Guid sessionId, string path, Action<JsonObject> change)
        {
            lock (gate)
            {
                var file = Path.Combine(root, $"{sessionId}/{path}");
                var record = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject();
                change(record);
                store.Write($"celestial/{sessionId}/{path}", record.ToJsonString(CloudStore.Json));
            }

            return Results.Ok();
        }

        IResult Keep(HttpRequest request, string path, object body)
        {
            var installation = store.FindByToken(request.Headers.Authorization)!;
            store.Write($"{installation.InstallationId}/celestial/{path}", JsonSerializer.Serialize(body, CloudStore.Json));
            return Results.Ok();
        }
    }
}
