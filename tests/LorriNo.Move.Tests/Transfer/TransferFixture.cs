using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using LanvoTec.IO.FileSystem;
using LanvoTec.IO.FileSystem.Samba;
using Microsoft.Extensions.Logging.Abstractions;
using static LorriNo.Move.Tests.Service.MoveServiceFixture;

namespace LorriNo.Move.Tests.Transfer;

[CollectionDefinition("Transfer")]
public class TransferCollection : ICollectionFixture<TransferFixture>
{
}

/// <summary>
/// stubs/Cloud with its Move server, 018 activated against it and the Move service (004), each
/// started as a process in a folder of its own. The configurations are in the cloud's data file,
/// which the tests change as a user would.
/// </summary>
public class TransferFixture : IAsyncLifetime
{
    public static readonly Guid Out = Guid.NewGuid(), In = Guid.NewGuid(), Scan = Guid.NewGuid(), Share = Guid.NewGuid(), Err = Guid.NewGuid(), Blocked = Guid.NewGuid();
    public const string Malware = "malware test file";
    public static readonly NetworkConfiguration Smb = new() { ServerAddress = "127.0.0.1", ShareName = "gateway", SpecifyCredentials = true, Username = "gateway", Password = "gateway-smb", Domain = "" };
    public string Root { get; } = Directory.CreateTempSubdirectory().FullName;
    public string Work => Path.Combine(Root, "work");
    public string ShareFolder { get; } = "move-tests-" + Guid.NewGuid().ToString("N");
    public string CloudUrl { get; } = FreeUrl() + "/";
    readonly StringBuilder _cloudOutput = new();
    readonly List<Process> _processes = new();
    readonly string _cliUri = FreeUrl();
    JsonObject _data = null!;

    public string CloudOutput { get { lock (_cloudOutput) return _cloudOutput.ToString(); } }

    public string Folder(string name) => Path.Combine(Root, name);

    public static JsonObject Config(string name, bool isSource, string location) => new()
    {
        ["name"] = name, ["isSource"] = isSource, ["location"] = location, ["filter"] = new JsonObject { ["includeGlobs"] = new JsonArray("**/*") }
    };

    public async Task InitializeAsync()
    {
        File.WriteAllText(Folder("file"), "");
        var outbox = Config("Out", true, Folder("out"));
        outbox["useBackup"] = true;
        outbox["backupLocation"] = new JsonObject { ["type"] = "Local", ["path"] = Folder("backup") };
        var scanned = Config("Scan", true, Folder("scan"));
        scanned["fileScanningOptions"] = "Malware";
        var share = Config("Share", true, null!);
        share["locationWindowsShare"] = new JsonObject
        {
            ["serverAddress"] = Smb.ServerAddress, ["shareName"] = Smb.ShareName, ["path"] = ShareFolder, ["specifyCredentials"] = true,
            ["username"] = Smb.Username, ["password"] = Smb.Password, ["domain"] = ""
        };
        _data = new JsonObject
        {
            ["installations"] = new JsonArray(new JsonObject { ["installationId"] = Guid.NewGuid(), ["name"] = "T", ["username"] = Guid.NewGuid(), ["activationCode"] = "MOVE-T" }),
            ["configurations"] = new JsonObject { ["LorriNo.Move"] = new JsonObject() },
            ["move"] = new JsonObject
            {
                ["routes"] = new JsonObject(), ["scanSeconds"] = 60,
                ["malwareHashes"] = new JsonObject { [Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Malware)))] = "Test.Malware" }
            },
            ["serviceEndpoints"] = new JsonObject { ["dr-move-public-api"] = CloudUrl + "dr-move-public-api" }
        };
        SetConfig(In, Config("In", false, Folder("in")));
        SetConfig(Blocked, Config("Blocked", false, Path.Combine(Folder("file"), "in")));
        SetConfig(Out, outbox, In);
        SetConfig(Scan, scanned, In);
        SetConfig(Share, share, In);
        SetConfig(Err, Config("Err", true, Folder("err")), Blocked);

        Start(Root, "Cloud.dll", _cloudOutput, "--urls", CloudUrl, "--DataFile", Folder("data.json"), "--StoreFolder", Folder("store"));
        var clientUrl = FreeUrl();
        var client = Directory.CreateDirectory(Folder("client")).FullName;
        File.WriteAllText(Path.Combine(client, "InstallationActivation"), "MOVE-T");
        Start(client, "LanvoTec.Client.API.dll", null, "--console", "--urls", clientUrl, $"--GarratoCloud:BaseUrl={CloudUrl}", $"--GarratoCloud:AuthenticationUrl={CloudUrl}identity/",
            $"--GarratoCloud:LiveLinkUrl={CloudUrl}", $"--GarratoCloud:ClientApiUrl={CloudUrl}", $"--GarratoCloud:UserPublicUrl={CloudUrl}user/", $"--GarratoCloud:ConnectionInfo:http={CloudUrl}");
        using var http = new HttpClient();
        await Until(async () => (await Try(() => http.GetAsync(clientUrl + "/Token")))?.IsSuccessStatusCode == true, 60);

        Start(Directory.CreateDirectory(Work).FullName, "LorriNo.Move.Client.dll", null, "-c", "-l", clientUrl, "-i", "1");
        await Until(async () => (await Cli("status")).ExitCode == 0, 60);
        // Topics reach the service once 018 holds the cloud's LiveLink and the service 018's hub.
        await Until(() => Task.FromResult(Logged(client, "Connection to LiveLink established") && Logged(Work, "LanvoTec connection opened")), 60);
    }

    public async Task DisposeAsync()
    {
        _processes.ForEach(p => p.Kill(true));
        await using var smb = new Smb2FileSystemHelper(Smb, NullLogger.Instance);
        await smb.DeleteFolder(ShareFolder, true, default);
        Directory.Delete(Root, true);
    }

    void Start(string folder, string dll, StringBuilder? output, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        args.ToList().ForEach(start.ArgumentList.Add);
        if (dll.StartsWith("LorriNo"))
        {
            start.Environment["Kestrel__Endpoints__Cli__Url"] = _cliUri;
            start.Environment["Kestrel__Endpoints__Cli__Protocols"] = "Http2";
        }

        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (output != null) lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        _processes.Add(process);
    }

    static bool Logged(string folder, string text) =>
        Directory.Exists(Path.Combine(folder, "logs")) && Directory.GetFiles(Path.Combine(folder, "logs"), "*.log").Any(f => Read(f).Contains(text));

    static string Read(string file)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    static async Task<T?> Try<T>(Func<Task<T>> call) where T : class
    {
        try
        {
            return await call();
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds or changes a configuration in the data file; routeTo names the destination its packages go to.
    /// </summary>
    public void SetConfig(Guid id, JsonObject config, Guid? routeTo = null)
    {
        lock (_data)
        {
            _data["configurations"]!["LorriNo.Move"]![id.ToString()] = config;
            if (routeTo != null)
            {
                _data["move"]!["routes"]![id.ToString()] = new JsonArray(routeTo.ToString());
            }

            File.WriteAllText(Folder("data.json"), _data.ToJsonString());
        }
    }

    public async Task Notify(string topic)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(CloudUrl + "notify", new { topic, message = "", serviceNames = new[] { "LorriNo.Move.Client" } })).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The Move server's package records.
    /// </summary>
    public List<JsonNode> Packages() => Directory.GetFiles(Path.Combine(Folder("store"), "move"), "*.json").Select(Record).ToList();

    // A record being written reads as empty.
    static JsonNode Record(string file)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(file))!;
        }
        catch (System.Text.Json.JsonException)
        {
            return new JsonObject();
        }
    }

    public JsonNode? Package(Guid configId, string? state = null) =>
        Packages().FirstOrDefault(p => (string?)p["lorriNoId"] == configId.ToString() && (state == null || (string?)p["state"] == state));

    /// <summary>
    /// Each file is written beside the folder and moved into it whole.
    /// </summary>
    public void Drop(string folder, Dictionary<string, byte[]> files)
    {
        foreach (var (name, content) in files)
        {
            var written = Path.Combine(Root, Guid.NewGuid().ToString());
            File.WriteAllBytes(written, content);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name))!);
            File.Move(written, Path.Combine(folder, name));
        }
    }

    /// <summary>
    /// Whether the folder holds the files; one the service is still writing does not count yet.
    /// </summary>
    public static bool Holds(string folder, Dictionary<string, byte[]> files)
    {
        try
        {
            return files.All(x => File.Exists(Path.Combine(folder, x.Key)) && File.ReadAllBytes(Path.Combine(folder, x.Key)).SequenceEqual(x.Value));
        }
        catch (IOException)
        {
            return false;
        }
    }

    public Task<(int ExitCode, string StdOut, string StdErr)> Cli(params string[] args)
        => ProgramRunner.RunAsync("LorriNo.Move.Client.Cli", [.. args, "--uri", _cliUri]);
}
