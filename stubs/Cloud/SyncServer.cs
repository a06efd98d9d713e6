// Stands in for the Sync server (dr-sync-public-ws) that the Sync service (007) calls at the cloud's
// address, open to a client token: the reports of task errors and file errors, appended one JSON
// line each to {StoreFolder}/sync/{kind}.log (task-error, source-file-errors, destination-file-errors);
// the source side: a task's new state (upload/state) becomes a revision, whose files are uploaded
// against it through the upload-status WebSocket (binary protobuf), their blobs pushed by the blob
// store service (021) to the upstream blob store (UpstreamBlobStore.cs); and which revision is
// current (upload/revision). Each task is kept in {StoreFolder}/sync/{taskId}.json: its revisions
// (status Uploading, Scanning, Complete, Infected or Cancelled, diffs, uploaded blobs) and the files
// and folders of its current revision. A revision of a task whose configuration has malware
// scanning (fileScanningOptions 2), or one marked by POST /sync/{taskId}/{revision}/scanning while
// it uploads, waits after its upload until POST /sync/{taskId}/{revision}/clean or .../infected,
// which the installation is told through the LiveLink hub.
// The destination side: "sync"."routes" of the data file maps a source task to the destination
// tasks it feeds; a destination task downloads the complete revisions of its source after the one
// it has (download/revision), reports its blob downloads through the download-status WebSocket and
// the revision's file errors (download/complete-report, appended to {StoreFolder}/sync/complete-report.log).
// Each destination is told of a new complete revision with topic LorriNo.Sync (message: its task id).
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Garrato.BlobStore.Persistence;
using Google.Protobuf;
using LorriNo.Sync.Protobuf;
using LorriNo.Sync.Protobuf.DownloadState;
using LorriNo.Sync.Protobuf.Shared;
using Microsoft.AspNetCore.SignalR;

namespace Cloud;

public enum SyncChange
{
    Created,
    Changed,
    Deleted
}

public enum SyncRevisionStatus
{
    Uploading,
    Scanning,
    Complete,
    Infected,
    Cancelled
}

public record SyncFileInfo(Guid BlobStoreFileId, DateTime ModificationTimeUtc, long Size);

public class SyncDiff
{
    public SyncChange ChangeType { get; set; }
    public SyncFileInfo? FileInfo { get; set; }
    public bool IsFolder { get; set; }
    public string Name { get; set; } = "";
    public List<string> ParentPath { get; set; } = new();

    [JsonIgnore]
    public string Path => string.Join('/', ParentPath.Append(Name));
}

public record SyncStateRequest(Guid TaskId, Guid StateId, List<SyncDiff> Diffs);

public record SyncRevisionRequest(Guid TaskId, long Revision);

public class SyncRevision
{
    public long Revision { get; set; }
    public Guid VersionId { get; set; }
    public Guid StateId { get; set; }
    public SyncRevisionStatus Status { get; set; }
    public bool MalwareScan { get; set; }
    public DateTime Created { get; set; }
    public Guid? TransmissionId { get; set; }
    public List<Guid> Uploaded { get; set; } = new();
    public List<SyncDiff> Diffs { get; set; } = new();

    [JsonIgnore]
    public IEnumerable<Guid> Blobs => Diffs.Where(d => !d.IsFolder && d.ChangeType != SyncChange.Deleted && d.FileInfo != null)
        .Select(d => d.FileInfo!.BlobStoreFileId).Distinct();
}

public class SyncTaskRecord
{
    public Guid TaskId { get; set; }
    public Guid InstallationId { get; set; }
    public long Current { get; set; }
    public SortedSet<string> Folders { get; set; } = new();
    public SortedDictionary<string, SyncFileInfo> Files { get; set; } = new();
    public List<SyncRevision> Revisions { get; set; } = new();

    /// <summary>
    /// A complete revision's diffs, applied to the files and folders; it becomes the current one.
    /// </summary>
    public void Complete(SyncRevision revision)
    {
        foreach (var diff in revision.Diffs)
        {
            var path = diff.Path;
            if (diff.ChangeType == SyncChange.Deleted)
            {
                Folders.RemoveWhere(f => f == path || f.StartsWith(path + "/"));
                foreach (var file in Files.Keys.Where(f => f == path || f.StartsWith(path + "/")).ToList())
                {
                    Files.Remove(file);
                }
            }
            else if (diff.IsFolder)
            {
                Folders.Add(path);
            }
            else
            {
                Files[path] = diff.FileInfo!;
            }
        }

        revision.Status = SyncRevisionStatus.Complete;
        Current = revision.Revision;
    }
}

public static class SyncServer
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    static readonly object Lock = new();

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<CloudStore>();
        var hub = app.Services.GetRequiredService<IHubContext<LiveLinkHub>>();
        var folder = Directory.CreateDirectory(Path.Combine(store.Folder, "sync")).FullName;
        var logger = app.Logger;

        string FileOf(Guid taskId) => Path.Combine(folder, $"{taskId}.json");
        SyncTaskRecord? Load(Guid taskId) =>
            File.Exists(FileOf(taskId)) ? JsonSerializer.Deserialize<SyncTaskRecord>(File.ReadAllText(FileOf(taskId)), Json) : null;
        void Save(SyncTaskRecord task) => File.WriteAllText(FileOf(task.TaskId), JsonSerializer.Serialize(task, Json));

        // Read from the data file at every use, so an edit is served at once.
        bool ScansForMalware(Guid taskId) =>
            JsonNode.Parse(File.ReadAllText(app.Configuration["DataFile"]!))!["configurations"]?["LorriNo.Sync"]?[taskId.ToString()]?["fileScanningOptions"] is { } options
            && (options.GetValueKind() == JsonValueKind.Number ? (options.GetValue<int>() & 2) != 0 : options.ToString().Contains("Malware", StringComparison.OrdinalIgnoreCase));

        JsonNode? Routes() => JsonNode.Parse(File.ReadAllText(app.Configuration["DataFile"]!))!["sync"]?["routes"];
        Guid? SourceOf(Guid destination) => Routes()?.AsObject().Where(r => r.Value!.AsArray().Any(d => d!.GetValue<string>() == destination.ToString()))
            .Select(r => (Guid?)Guid.Parse(r.Key)).FirstOrDefault();

        async Task Deliver(SyncTaskRecord? task)
        {
            foreach (var destination in Routes()?[task!.TaskId.ToString()]?.AsArray() ?? [])
            {
                await hub.Clients.User(task.InstallationId.ToString()).SendAsync("Notify", new NotifyDto
                {
                    Topic = "LorriNo.Sync", ServiceNames = ["LorriNo.Sync.Client"], Message = destination!.GetValue<string>()
                });
            }
        }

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

        // The same state sent again (same state id) gets its revision again; a new one cancels the
        // task's revisions still uploading. A revision with no file content to upload is complete at once.
        api.MapPost("/v2/upload/state", async (HttpRequest request, SyncStateRequest state) =>
        {
            SyncTaskRecord? complete = null;
            SyncRevision? revision;
            lock (Lock)
            {
                var task = Load(state.TaskId) ?? new SyncTaskRecord { TaskId = state.TaskId, InstallationId = store.FindByToken(request.Headers.Authorization)!.InstallationId };
                revision = task.Revisions.FirstOrDefault(r => r.StateId == state.StateId && r.Status != SyncRevisionStatus.Cancelled);
                if (revision == null)
                {
                    task.Revisions.Where(r => r.Status == SyncRevisionStatus.Uploading).ToList().ForEach(r => r.Status = SyncRevisionStatus.Cancelled);
                    revision = new SyncRevision
                    {
                        Revision = task.Revisions.Select(r => r.Revision).DefaultIfEmpty().Max() + 1, VersionId = Guid.NewGuid(), StateId = state.StateId,
                        MalwareScan = ScansForMalware(state.TaskId), Created = DateTime.UtcNow, Diffs = state.Diffs
                    };
                    task.Revisions.Add(revision);
                    if (!revision.Blobs.Any())
                    {
                        task.Complete(revision);
                        complete = task;
                    }

                    Save(task);
                    logger.LogInformation("Revision {revision} of sync task {taskId}: {count} changes", revision.Revision, task.TaskId, state.Diffs.Count);
                }
            }

            if (complete != null)
            {
                await Deliver(complete);
            }

            return Results.Ok(new { revision = revision.Revision, versionId = revision.VersionId });
        });

        // The current revision and the diffs of the complete revisions after the one asked for.
        api.MapPost("/v2/upload/revision", (SyncRevisionRequest asked) =>
        {
            lock (Lock)
            {
                var task = Load(asked.TaskId);
                var diffs = task?.Revisions.Where(r => r.Status == SyncRevisionStatus.Complete && r.Revision > asked.Revision).OrderBy(r => r.Revision).SelectMany(r => r.Diffs);
                return Results.Ok(new { revision = task?.Current ?? 0, destinationId = Guid.Empty, diffs = diffs?.ToList() ?? [] });
            }
        });

        // The source's current revision and the diffs of its complete revisions after the one asked for.
        api.MapPost("/v2/download/revision", (SyncRevisionRequest asked) =>
        {
            lock (Lock)
            {
                var task = SourceOf(asked.TaskId) is { } source ? Load(source) : null;
                if (task == null)
                {
                    return Results.NotFound($"No source for destination task {asked.TaskId}");
                }

                var diffs = task.Revisions.Where(r => r.Status == SyncRevisionStatus.Complete && r.Revision > asked.Revision).OrderBy(r => r.Revision).SelectMany(r => r.Diffs);
                return Results.Ok(new { revision = task.Current, destinationId = asked.TaskId, diffs = diffs.ToList() });
            }
        });

        api.MapPost("/v2/download/complete-report", (HttpRequest request, JsonElement report) =>
        {
            store.Write("sync/complete-report.log", JsonSerializer.Serialize(new { time = DateTime.UtcNow, store.FindByToken(request.Headers.Authorization)!.InstallationId, report }) + Environment.NewLine, append: true);
            logger.LogInformation("Sync download report: {report}", report);
            return Results.Ok();
        });

        app.MapPost("/sync/{taskId:guid}/{number:long}/{verdict:regex(^(scanning|clean|infected)$)}", async (Guid taskId, long number, string verdict) =>
        {
            SyncTaskRecord? task;
            SyncRevision? revision;
            lock (Lock)
            {
                task = Load(taskId);
                revision = task?.Revisions.FirstOrDefault(r => r.Revision == number);
                if (revision?.Status != (verdict == "scanning" ? SyncRevisionStatus.Uploading : SyncRevisionStatus.Scanning))
                {
                    return Results.Conflict(revision?.Status.ToString() ?? "no such revision");
                }

                if (verdict == "scanning")
                {
                    revision.MalwareScan = true;
                }
                else if (verdict == "clean")
                {
                    task!.Complete(revision);
                }
                else
                {
                    revision.Status = SyncRevisionStatus.Infected;
                }

                Save(task!);
            }

            if (verdict == "clean")
            {
                await Deliver(task);
            }

            if (verdict != "scanning")
            {
                await hub.Clients.User(task.InstallationId.ToString()).SendAsync("Notify", new NotifyDto
                {
                    Topic = "LorriNo.Sync.MalwarePackageScanned", ServiceNames = ["LorriNo.Sync.Client"],
                    Message = JsonSerializer.Serialize(new { SyncVersionId = revision.VersionId, IsClean = verdict == "clean" })
                });
            }

            logger.LogInformation("Revision {revision} of sync task {taskId}: {verdict}", number, taskId, verdict);
            return Results.Ok();
        });

        MapSocket("/ws/v2/dr-sync-public/upload-status", async bytes => await Answer(WsStatusServiceRequest.Parser.ParseFrom(bytes)));
        MapSocket("/ws/v2/dr-sync-public/download-status", bytes => Task.FromResult<IMessage?>(AnswerDownload(WsDownloadStatusRequest.Parser.ParseFrom(bytes))));

        void MapSocket(string path, Func<byte[], Task<IMessage?>> answerOf) => app.Map(path, async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest || store.FindByToken(context.Request.Headers.Authorization) == null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var message = new MemoryStream();
            var buffer = new byte[64 * 1024];
            while (await socket.ReceiveAsync(buffer, context.RequestAborted) is { MessageType: not WebSocketMessageType.Close } received)
            {
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage)
                {
                    continue;
                }

                var answer = await answerOf(message.ToArray());
                message.SetLength(0);
                if (answer != null)
                {
                    await socket.SendAsync(answer.ToByteArray(), WebSocketMessageType.Binary, true, context.RequestAborted);
                }
            }

            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        });

        static GrpcErrorResult Error(int code, string message) => new() { ErrorCode = code, Message = message };

        // Every download is accepted under the destination id it names; progress gets no answer.
        WsDownloadStatusResponse? AnswerDownload(WsDownloadStatusRequest request)
        {
            switch (request.MessageTypeCase)
            {
                case WsDownloadStatusRequest.MessageTypeOneofCase.StartDownload:
                    logger.LogInformation("Download {id} of sync task {taskId} started", new Guid(request.StartDownload.DownloadId.Span), new Guid(request.StartDownload.TaskId.Span));
                    return new() { StartDownload = new() { Result = new() { DownloadId = request.StartDownload.DownloadId } } };
                case WsDownloadStatusRequest.MessageTypeOneofCase.DownloadFileComplete:
                    return new() { DownloadFileComplete = new() { Empty = new() } };
                case WsDownloadStatusRequest.MessageTypeOneofCase.DownloadComplete:
                    logger.LogInformation("Download {id} of sync task {taskId} complete", new Guid(request.DownloadComplete.DownloadId.Span), new Guid(request.DownloadComplete.TaskId.Span));
                    return new() { DownloadComplete = new() { Empty = new() } };
                default:
                    return null;
            }
        }

        // FileProgress is a notification and gets no answer.
        async Task<WsStatusServiceResponse?> Answer(WsStatusServiceRequest request)
        {
            switch (request.MessageTypeCase)
            {
                case WsStatusServiceRequest.MessageTypeOneofCase.StartUpload:
                    lock (Lock)
                    {
                        var task = Load(new Guid(request.StartUpload.TaskId.Span));
                        var revision = task?.Revisions.FirstOrDefault(r => r.Revision == request.StartUpload.RevisionNumber);
                        var error = revision?.Status switch
                        {
                            SyncRevisionStatus.Uploading => null,
                            SyncRevisionStatus.Complete => Error(208, "Upload already complete"),
                            SyncRevisionStatus.Scanning => Error(404, "Version is being scanned for malware"),
                            _ => Error(404, "Version not found")
                        };
                        if (error != null)
                        {
                            return new() { StartUpload = new() { Error = error } };
                        }

                        revision!.TransmissionId = Guid.NewGuid();
                        Save(task!);
                        return new() { StartUpload = new() { Result = new() { TransmissionId = ByteString.CopyFrom(revision.TransmissionId.Value.ToByteArray()) } } };
                    }
                case WsStatusServiceRequest.MessageTypeOneofCase.FileComplete:
                    var complete = request.FileComplete;
                    var blobId = new Guid(complete.BlobStoreFileId.Span);
                    var upstream = await app.Services.GetRequiredService<IBlobStorePersistence>().GetBlobInformationAsync(blobId, default);
                    lock (Lock)
                    {
                        var (task, revision) = Uploading(complete.TaskId, complete.TransmissionId);
                        if (revision == null || !upstream.IsT0)
                        {
                            return new() { FileComplete = new() { Error = revision == null ? Error(404, "Transmission not found") : Error(404, $"Blob {blobId} is not in the blob store") } };
                        }

                        revision.Uploaded.Add(blobId);
                        Save(task!);
                        return new() { FileComplete = new() { Result = new() { Succeeded = true, UniqueFileId = complete.UniqueFileId } } };
                    }
                case WsStatusServiceRequest.MessageTypeOneofCase.UploadComplete:
                    SyncTaskRecord? delivered;
                    lock (Lock)
                    {
                        var (task, revision) = Uploading(request.UploadComplete.TaskId, request.UploadComplete.TransmissionId);
                        var missing = revision?.Blobs.Except(revision.Uploaded).Count();
                        if (revision == null || missing > 0)
                        {
                            return new() { UploadComplete = new() { Error = revision == null ? Error(404, "Transmission not found") : Error(400, $"{missing} files not uploaded") } };
                        }

                        if (revision.MalwareScan)
                        {
                            revision.Status = SyncRevisionStatus.Scanning;
                        }
                        else
                        {
                            task!.Complete(revision);
                        }

                        Save(task!);
                        logger.LogInformation("Revision {revision} of sync task {taskId}: {status}", revision.Revision, task!.TaskId, revision.Status);
                        if (revision.MalwareScan)
                        {
                            return new() { UploadComplete = new() { Error = Error(451, "Scanning for malware") } };
                        }

                        delivered = task;
                    }

                    await Deliver(delivered);
                    return new() { UploadComplete = new() { Result = new() { Succeeded = true } } };
                default:
                    return null;
            }
        }

        (SyncTaskRecord?, SyncRevision?) Uploading(ByteString taskId, ByteString transmissionId)
        {
            var task = Load(new Guid(taskId.Span));
            return (task, task?.Revisions.FirstOrDefault(r => r.Status == SyncRevisionStatus.Uploading && r.TransmissionId == new Guid(transmissionId.Span)));
        }
    }
}
