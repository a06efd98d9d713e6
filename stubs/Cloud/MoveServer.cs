// Stands in for the Move server (dr-move-public-api) that the Move service (004) calls: the REST
// routes under v1/Package and v1/Malware and the WebSocket (/ws) that packages are uploaded and
// downloaded through. It keeps each package on disk under {StoreFolder}/move/ ({id}.package) with a
// record a user can read ({id}.json: metadata, state, acknowledgement, cancellation, infected and
// quarantined files), hands an uploaded package to the destination configurations of its source
// configuration and tells them through the LiveLink hub, and appends the error reports to
// {StoreFolder}/move/{kind}.log. The "move" section of the data file holds "routes" (source
// configuration id to destination configuration ids), "malwareHashes" (SHA-256 hex to virus name)
// and "scanSeconds" (how long the scan of a package of a configuration with malware scanning takes).
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR;

namespace Cloud;

public enum MoveState
{
    Registered = 1,
    TransmissionInProgress = 2,
    TransmissionFailed = 3,
    TransmissionCompleted = 4,
    PlacedInFolder = 5,
    Cancelled = 71
}

public record MoveFile(string Hash, string Filename, string Path, long Size, long ModificationTime);

public record InfectedFile(Guid InfectedFileId, string FilePath, string Information);

public class MovePackage
{
    public Guid Guid { get; set; }
    public Guid LorriNoId { get; set; }
    public DateTime Timestamp { get; set; }
    public ulong Size { get; set; }
    public List<MoveFile> Files { get; set; } = new();
    public Guid InstallationId { get; set; }
    /// <summary>The upload a delivery to a destination configuration reads; null for an upload.</summary>
    public Guid? UploadId { get; set; }
    public MoveState State { get; set; }
    public bool Scanned { get; set; }
    public bool Delivered { get; set; }
    public List<InfectedFile> InfectedFiles { get; set; } = new();
    public JsonElement? Quarantined { get; set; }
    public JsonElement? Acknowledgement { get; set; }
    public JsonElement? Cancellation { get; set; }
}

public static class MoveServer
{
    static readonly JsonSerializerOptions Line = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonSerializerOptions Json = new(Line) { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    static readonly object Lock = new();

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<CloudStore>();
        var hub = app.Services.GetRequiredService<IHubContext<LiveLinkHub>>();
        var folder = Directory.CreateDirectory(Path.Combine(store.Folder, "move")).FullName;
        var logger = app.Logger;

        string FileOf(Guid id) => Path.Combine(folder, $"{id}.package");
        MovePackage? Load(Guid id)
        {
            lock (Lock)
            {
                var file = Path.Combine(folder, $"{id}.json");
                return File.Exists(file) ? JsonSerializer.Deserialize<MovePackage>(File.ReadAllText(file), Json) : null;
            }
        }

        void Save(MovePackage package) => File.WriteAllText(Path.Combine(folder, $"{package.Guid}.json"), JsonSerializer.Serialize(package, Json));
        List<MovePackage> All()
        {
            lock (Lock)
            {
                return Directory.GetFiles(folder, "*.json").Select(f => JsonSerializer.Deserialize<MovePackage>(File.ReadAllText(f), Json)!).ToList();
            }
        }

        MovePackage? Change(Guid id, Action<MovePackage> change)
        {
            lock (Lock)
            {
                var package = Load(id);
                if (package != null)
                {
                    change(package);
                    Save(package);
                }

                return package;
            }
        }

        // A cancelled package stays cancelled.
        MovePackage Advance(Guid id, MoveState state) => Change(id, p => p.State = p.State == MoveState.Cancelled ? p.State : state)!;

        // Read from the data file at every use, so an edit is served at once.
        JsonNode Data() => JsonNode.Parse(File.ReadAllText(app.Configuration["DataFile"]!))!;
        JsonNode? ConfigOf(Guid id) => Data()["configurations"]?["LorriNo.Move"]?[id.ToString()];
        Task Notify(Guid installationId, string topic, string message) =>
            hub.Clients.User(installationId.ToString()).SendAsync("Notify", new NotifyDto { Topic = topic, Message = message, ServiceNames = ["LorriNo.Move.Client"] });

        async Task Deliver(MovePackage upload)
        {
            var destinations = Data()["move"]?["routes"]?[upload.LorriNoId.ToString()]?.AsArray().Select(d => Guid.Parse(d!.GetValue<string>())).ToList() ?? [];
            lock (Lock)
            {
                foreach (var destination in destinations)
                {
                    Save(new MovePackage
                    {
                        Guid = Guid.NewGuid(), LorriNoId = destination, Timestamp = DateTime.UtcNow, Size = upload.Size, Files = upload.Files,
                        InstallationId = upload.InstallationId, UploadId = upload.Guid, State = MoveState.Registered
                    });
                }

                Change(upload.Guid, p => p.Delivered = true);
            }

            foreach (var destination in destinations)
            {
                await Notify(upload.InstallationId, "LorriNo.Move", destination.ToString());
            }

            logger.LogInformation("Handed package {id} to {destinations}", upload.Guid, string.Join(", ", destinations));
        }

        // The files of the package whose hashes are on the malware list; the package's hashes are
        // Base64, the list's lower-case hex.
        List<InfectedFile> Scan(MovePackage package)
        {
            var hashes = Data()["move"]?["malwareHashes"]?.AsObject();
            return package.Files.Select(f => (f, hex: Convert.ToHexStringLower(Convert.FromBase64String(f.Hash))))
                .Where(x => hashes?.ContainsKey(x.hex) == true)
                .Select(x => new InfectedFile(Guid.NewGuid(), x.f.Path + x.f.Filename, hashes![x.hex]!.GetValue<string>())).ToList();
        }

        async Task ScanLater(Guid id)
        {
            await Task.Delay(TimeSpan.FromSeconds(Data()["move"]?["scanSeconds"]?.GetValue<int>() ?? 10));
            var package = Change(id, p =>
            {
                if (p.State != MoveState.Cancelled)
                {
                    p.InfectedFiles = Scan(p);
                    p.Scanned = true;
                }
            });
            if (package is not { Scanned: true } || package.State == MoveState.Cancelled)
            {
                return;
            }

            var clean = package.InfectedFiles.Count == 0;
            if (clean)
            {
                await Deliver(package);
            }

            await Notify(package.InstallationId, "LorriNo.Move.MalwarePackageScanned", JsonSerializer.Serialize(new { packageId = id, isClean = clean }));
            logger.LogInformation("Scanned package {id}: {result}", id, clean ? "clean" : "infected");
        }

        var api = app.MapGroup("/dr-move-public-api").AddEndpointFilter(async (context, next) =>
            store.FindByToken(context.HttpContext.Request.Headers.Authorization) == null ? Results.Unauthorized() : await next(context));

        api.MapPost("/v1/Package/Metadata", (HttpRequest request, MovePackage package) =>
        {
            if (ConfigOf(package.LorriNoId)?["isSource"]?.GetValue<bool>() != true)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            lock (Lock)
            {
                if (Load(package.Guid) == null)
                {
                    package.InstallationId = store.FindByToken(request.Headers.Authorization)!.InstallationId;
                    package.State = MoveState.Registered;
                    Save(package);
                }
            }

            return Results.Ok();
        });

        api.MapGet("/v1/Package/MetaData/{configId:guid}", (Guid configId) =>
            All().Where(p => p.UploadId != null && p.LorriNoId == configId && p.State is MoveState.Registered or MoveState.TransmissionInProgress));

        api.MapGet("/v1/Package/{id:guid}/state", (Guid id) =>
            Load(id) is { } package ? Results.Ok(new { installationStatus = (int)package.State }) : Results.NotFound());

        api.MapPost("/v1/Package/Acknowledge", (JsonElement acknowledgement) =>
        {
            var package = Change(acknowledgement.GetProperty("packageId").GetGuid(), p =>
            {
                p.Acknowledgement = acknowledgement;
                p.State = acknowledgement.GetProperty("success").GetBoolean() ? MoveState.PlacedInFolder : MoveState.TransmissionFailed;
            });
            return package == null ? Results.NotFound() : Results.Ok();
        });

        api.MapPost("/v1/Package/packagecancelled", (JsonElement cancellation) =>
        {
            var package = Change(cancellation.GetProperty("packageId").GetGuid(), p =>
            {
                p.Cancellation = cancellation;
                p.State = MoveState.Cancelled;
            });
            if (package?.UploadId == null)
            {
                File.Delete(FileOf(cancellation.GetProperty("packageId").GetGuid()));
            }

            logger.LogInformation("Package {id} cancelled", cancellation.GetProperty("packageId").GetGuid());
            return package == null ? Results.NotFound() : Results.Ok();
        });

        api.MapPost("/v1/Package/{kind:regex(^(source|destination)(task|file)errors$)}", (HttpRequest request, string kind, JsonElement errors) =>
        {
            var installation = store.FindByToken(request.Headers.Authorization)!;
            store.Write($"move/{kind}.log", JsonSerializer.Serialize(new { time = DateTime.UtcNow, installation.InstallationId, errors }, Line) + Environment.NewLine, append: true);
            logger.LogInformation("Received {kind} from {id}", kind, installation.InstallationId);
            return Results.Ok();
        });

        api.MapGet("/v1/Package/{id:guid}/infectedfiles", (Guid id) =>
            Load(id) is { InfectedFiles.Count: > 0 } package
                ? Results.Ok(new
                {
                    infectedFiles = package.InfectedFiles.Select(f => new
                    {
                        f.InfectedFileId, packageId = id, infectionInfo = f.Information,
                        file = new { fileName = f.FilePath[(f.FilePath.LastIndexOfAny(['/', '\\']) + 1)..], path = f.FilePath[..(f.FilePath.LastIndexOfAny(['/', '\\']) + 1)] }
                    })
                })
                : Results.NotFound());

        api.MapPost("/v1/Package/{id:guid}/infectedfiles", (Guid id, List<JsonElement> infected) =>
        {
            var files = infected.Select(f => new InfectedFile(Guid.NewGuid(), f.GetProperty("filePath").GetString()!, f.GetProperty("information").GetString()!)).ToList();
            return Change(id, p => p.InfectedFiles.AddRange(files)) == null
                ? Results.NotFound()
                : Results.Ok(files.Select(f => new { f.InfectedFileId, f.FilePath }));
        });

        api.MapPost("/v1/Package/{id:guid}/quarantinefiles", (Guid id, JsonElement quarantined) =>
            Change(id, p => p.Quarantined = quarantined) == null ? Results.NotFound() : Results.Ok());

        api.MapPost("/v1/Malware/CheckMalwareFilesHashes", (List<string> hashes) =>
        {
            var known = Data()["move"]?["malwareHashes"]?.AsObject();
            return hashes.Where(h => known?.ContainsKey(h) == true).Select(h => new { fileSHA256Hash = h, virusName = known![h]!.GetValue<string>() });
        });

        api.MapPost("/v1/Package/FindPackageId", (Guid driveConfigId, List<MoveFile> files) =>
            All().FirstOrDefault(p => p.UploadId == null && p.LorriNoId == driveConfigId
                && p.Files.Select(f => (f.Hash, f.Filename)).ToHashSet().SetEquals(files.Select(f => (f.Hash, f.Filename)))) is { } package
                ? Results.Ok(package.Guid)
                : Results.NoContent());

        app.UseWebSockets();
        app.Map("/dr-move-public-api/ws", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                return Results.BadRequest();
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var headers = context.Request.Headers;
            var protocol = headers["Protocol"].ToString();
            var installation = store.FindByToken(headers.Authorization);
            var package = Guid.TryParse(headers["PackageId"], out var id) ? Load(id) : null;
            var refusal = installation == null ? "auth"
                : id == Guid.Empty ? "packageid"
                : protocol == "" ? "protocol"
                : protocol is not ("Upload" or "Download") ? "notsupported"
                : protocol == "Upload" && !long.TryParse(headers["ContentLength"], out _) ? "contentlength"
                : protocol == "Download" && !long.TryParse(headers["Offset"], out _) ? "offset"
                : package == null || package.InstallationId != installation.InstallationId || (package.UploadId == null) != (protocol == "Upload") ? "metadata"
                : null;
            if (refusal != null)
            {
                await socket.CloseAsync(WebSocketCloseStatus.ProtocolError, refusal, default);
            }
            else if (package!.State == MoveState.Cancelled)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "cancelling", default);
            }
            else if (protocol == "Upload")
            {
                await Upload(socket, package, long.Parse(headers["ContentLength"]!));
            }
            else
            {
                await Download(socket, package, long.Parse(headers["Offset"]!));
            }

            return Results.Empty;
        });

        // The client seeks to the offset sent, sends the rest of the package as one message and then
        // its MD5, and waits for the answer.
        async Task Upload(WebSocket socket, MovePackage package, long contentLength)
        {
            var file = FileOf(package.Guid);
            var offset = File.Exists(file) ? new FileInfo(file).Length : 0;
            if (offset > contentLength)
            {
                File.Delete(file);
                offset = 0;
            }

            Advance(package.Guid, MoveState.TransmissionInProgress);
            logger.LogInformation("Upload of {id} from offset {offset} of {length}", package.Guid, offset, contentLength);
            await socket.SendAsync(BitConverter.GetBytes(offset), WebSocketMessageType.Binary, true, default);
            await using (var stream = new FileStream(file, FileMode.Append))
            {
                if (offset < contentLength && !await Receive(socket, stream))
                {
                    return;
                }
            }

            if (!await MatchesHash(socket, file, package.Guid))
            {
                File.Delete(file);
                return;
            }

            var scanning = ConfigOf(package.LorriNoId)?["fileScanningOptions"] is { } options
                && (options.GetValueKind() == JsonValueKind.Number ? (options.GetValue<int>() & 2) != 0 : options.ToString().Contains("Malware", StringComparison.OrdinalIgnoreCase));
            // A package cancelled while it was being sent is not completed.
            package = Advance(package.Guid, MoveState.TransmissionCompleted);
            if (package.State == MoveState.Cancelled)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "cancelling", default);
                return;
            }

            if (scanning && !package.Scanned)
            {
                _ = ScanLater(package.Guid);
                await socket.CloseAsync(WebSocketCloseStatus.InternalServerError, "scanningformalware", default);
                return;
            }

            if (!package.Delivered)
            {
                await Deliver(package);
            }

            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default);
        }

        // Sends the package's length and its bytes from the offset as one message; the client
        // answers with the bytes it received and the MD5 of the whole file.
        async Task Download(WebSocket socket, MovePackage package, long offset)
        {
            var file = FileOf(package.UploadId!.Value);
            if (!File.Exists(file))
            {
                await socket.CloseAsync(WebSocketCloseStatus.ProtocolError, "filedoesnotexist", default);
                return;
            }

            var length = new FileInfo(file).Length;
            if (offset > length)
            {
                await socket.CloseAsync(WebSocketCloseStatus.ProtocolError, "invalidoffset", default);
                return;
            }

            Advance(package.Guid, MoveState.TransmissionInProgress);
            logger.LogInformation("Download of {id} from offset {offset} of {length}", package.Guid, offset, length);
            await socket.SendAsync(BitConverter.GetBytes(length), WebSocketMessageType.Binary, true, default);
            await using (var stream = File.OpenRead(file))
            {
                stream.Position = offset;
                var buffer = new byte[64 * 1024];
                for (var sent = offset; sent < length;)
                {
                    var read = await stream.ReadAsync(buffer);
                    sent += read;
                    await socket.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, sent == length, default);
                }
            }

            if (!await Receive(socket, Stream.Null) || !await MatchesHash(socket, file, package.Guid))
            {
                return;
            }

            Advance(package.Guid, MoveState.TransmissionCompleted);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default);
        }

        // Compares the MD5 the client sends with the file's; a mismatch closes with "hash".
        async Task<bool> MatchesHash(WebSocket socket, string file, Guid id)
        {
            var hash = new MemoryStream();
            if (!await Receive(socket, hash))
            {
                return false;
            }

            await using var stream = File.OpenRead(file);
            var expected = await MD5.HashDataAsync(stream);
            if (hash.ToArray().SequenceEqual(expected))
            {
                return true;
            }

            logger.LogWarning("Refused package {id}: its MD5 does not match", id);
            await socket.CloseAsync(WebSocketCloseStatus.ProtocolError, "hash", default);
            return false;
        }
    }

    /// <summary>
    /// Copies one message into target; false when the client closed instead.
    /// </summary>
    static async Task<bool> Receive(WebSocket socket, Stream target)
    {
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, default);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
                return false;
            }

            await target.WriteAsync(buffer.AsMemory(0, result.Count));
            if (result.EndOfMessage)
            {
                return true;
            }
        }
    }
}
