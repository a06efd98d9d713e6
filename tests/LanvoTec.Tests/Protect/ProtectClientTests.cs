using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using LanvoTec.Client.API.Infrastructure.Entities;
using Microsoft.Extensions.Logging.Abstractions;
using Protect.Client;
using static LanvoTec.Tests.ClientApi.ClientApiFixture;

namespace LanvoTec.Tests.Protect;

/// <summary>
/// Protect.Client started as its program in its own folder (root: Unbound answers on 127.0.0.1:53),
/// against stubs/Cloud and 018 started as processes. A block list server on a free port answers
/// every name with 127.0.0.9; the other upstreams are a port nothing listens on.
/// </summary>
[Collection("Unbound")]
public class ProtectClientTests : IDisposable
{
    const string Printer = """{"aRecord": {"name": "printer.ship.example", "address": "127.0.0.10"}}""";
    static readonly Guid Id = Guid.NewGuid(), User = Guid.NewGuid();
    // Protect.Client runs from its own output folder: this one lacks the hosting assemblies it loads.
    static readonly string Output = AppContext.BaseDirectory.Replace(Path.Combine("tests", "LanvoTec.Tests"), "Protect.Client");
    static readonly UnboundRemoteController Control = new() { server = "127.0.0.1", port = 25353, logger = NullLogger<UnboundRunner>.Instance };
    readonly string _root = Directory.CreateTempSubdirectory().FullName;
    readonly List<Process> _processes = new();
    readonly UdpClient _block = new(new IPEndPoint(IPAddress.Loopback, 0));
    readonly int _dead = FreePort();
    string _protect = "", _cloud = "";

    public ProtectClientTests() => _ = Block();

    public void Dispose()
    {
        _processes.ForEach(p => { p.Kill(true); p.WaitForExit(); });
        _block.Dispose();
    }

    [Fact]
    public async Task The_configuration_from_018_is_applied()
    {
        await StartAll();

        Assert.Equal("127.0.0.9", Dig("blocked.example"));
        Assert.Equal(new[] { ".", "allowed.example.", "blocked.example.", "office.example." }, Control.ListForwards().Select(f => f.Split(' ')[0]).Order());
    }

    [Fact]
    public async Task Unbound_stays_up_and_is_started_again_when_killed()
    {
        await StartAll();
        var unbound = Process.GetProcessesByName("unbound").Single();
        await Task.Delay(3000);
        Assert.False(unbound.HasExited);

        unbound.Kill();
        await Until(() => Process.GetProcessesByName("unbound").Any(p => p.Id != unbound.Id) && Dig("printer.ship.example") == "127.0.0.10");
        await Until(() => Control.ListForwards().Contains(". IN forward 127.0.0.1"));
    }

    [Fact]
    public async Task A_changed_configuration_is_applied_live_on_ConfigChanged()
    {
        await StartAll();
        var unbound = Process.GetProcessesByName("unbound").Single();

        await Change("""{"dnsRecord": "camera.ship.example 600 IN A 127.0.0.12"}""");
        await Until(() => Dig("camera.ship.example") == "127.0.0.12");
        Assert.DoesNotContain(Control.ListLocalData(), d => d.StartsWith("printer."));
        Assert.False(unbound.HasExited);
    }

    [Fact]
    public async Task A_configuration_Unbound_refuses_is_rolled_back_to_the_last_good_one()
    {
        await StartAll();

        await Change("""{"aRecord": {"name": "printer.ship.example", "address": "not-an-address"}}""");
        await Until(() => Log().Contains("reverting to previous configuration"));
        await Task.Delay(2000);
        Assert.Equal("127.0.0.10", Dig("printer.ship.example"));
        Assert.Contains(". IN forward 127.0.0.1", Control.ListForwards());
    }

    [Fact]
    public async Task Without_the_cloud_the_saved_configuration_is_applied()
    {
        StartProtect(await StartClient($"http://127.0.0.1:{_dead}/"), Protect(Printer));

        await Until(() => Dig("printer.ship.example") == "127.0.0.10");
    }

    [Fact]
    public async Task Without_018_the_fallback_server_runs()
    {
        StartProtect($"http://127.0.0.1:{_dead}", Protect(Printer));

        await Until(() => Log().Contains("Trying to start fallback server") && Dig("localhost") == "127.0.0.1");
        Assert.Empty(Control.ListForwards());
    }

    string Protect(string overrides) => $$"""
        {"DnsFilter": {"id": "f", "tier": {"id": "t", "primaryIP": "127.0.0.1@{{_dead}}"},
          "blacklist": [{"uri": "blocked.example"}], "whitelist": [{"uri": "allowed.example"}],
          "blacklistServer": {"primaryIP": "127.0.0.1@{{((IPEndPoint)_block.Client.LocalEndPoint!).Port}}"},
          "whitelistServer": {"primaryIP": "127.0.0.1@{{_dead}}"} },
         "DnsForwarding": {"id": "d", "overrides": [{{overrides}}], "redirects": [{"domain": "office.example", "primary": "127.0.0.1@{{_dead}}"}] } }
        """;

    string DataFile => Path.Combine(_root, "data.json");

    void WriteData(string overrides) => File.WriteAllText(DataFile, $$"""
        {"installations": [{"installationId": "{{Id}}", "name": "P", "username": "{{User}}", "password": "p"}],
         "configurations": {"GarratoProtect": {{Protect(overrides)}} } }
        """);

    async Task StartAll()
    {
        _cloud = $"http://127.0.0.1:{FreePort()}/";
        WriteData(Printer);
        Start(_root, "Cloud.dll", "--urls", _cloud, "--DataFile", DataFile, "--StoreFolder", Path.Combine(_root, "store"));
        StartProtect(await StartClient(_cloud));
        await Until(() => Log().Contains("LanvoTec connection opened") && Dig("printer.ship.example") == "127.0.0.10");
    }

    async Task<string> StartClient(string cloud)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "client")).FullName;
        await Seed(folder, new Installation { InstallationId = Id, Identity = User.ToString(), Name = "P", OsType = "Linux" }, "p");
        var url = $"http://127.0.0.1:{FreePort()}";
        var settings = new[] { "BaseUrl", "LiveLinkUrl", "ClientApiUrl", "ConnectionInfo:http" }.Select(k => $"--GarratoCloud:{k}={cloud}");
        Start(folder, "LanvoTec.Client.API.dll", new[] { "--console", "--urls", url, $"--GarratoCloud:AuthenticationUrl={cloud}identity/" }.Concat(settings).ToArray());
        using var http = new HttpClient();
        await Until(async () => (await http.GetAsync(url + "/InstallationInfo/privatekey")).IsSuccessStatusCode);
        return url;
    }

    void StartProtect(string client, string? saved = null)
    {
        _protect = Directory.CreateDirectory(Path.Combine(_root, "protect", "Server")).Parent!.FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(Output, "Server")))
        {
            File.Copy(file, Path.Combine(_protect, "Server", Path.GetFileName(file)));
        }

        if (saved != null)
        {
            File.WriteAllText(Path.Combine(_protect, "Server", "activeConfiguration.json"), saved);
        }

        Start(_protect, Path.Combine(Output, "Protect.Client.dll"), "--console", "--ShipClientUrl=" + client);
    }

    void Start(string folder, string dll, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        args.ToList().ForEach(info.ArgumentList.Add);
        var process = Process.Start(info)!;
        process.BeginOutputReadLine();
        _processes.Add(process);
    }

    async Task Change(string overrides)
    {
        WriteData(overrides);
        using var http = new HttpClient();
        var notification = new { topic = "GarratoProtect.ConfigChanged", serviceNames = new[] { "GarratoProtect.Client" } };
        (await http.PostAsJsonAsync(_cloud + "notify", notification)).EnsureSuccessStatusCode();
    }

    string Log()
    {
        var logs = Path.Combine(_protect, "logs");
        return !Directory.Exists(logs) ? "" : string.Concat(Directory.GetFiles(logs, "*.log").Select(file =>
        {
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }));
    }

    static string Dig(string name)
    {
        var dig = Process.Start(new ProcessStartInfo("dig", $"+short +time=1 +tries=1 @127.0.0.1 {name}") { RedirectStandardOutput = true })!;
        var answer = dig.StandardOutput.ReadToEnd().Trim();
        dig.WaitForExit();
        return answer;
    }

    /// <summary>
    /// Answers each query with its question and one A record, 127.0.0.9.
    /// </summary>
    async Task Block()
    {
        while (true)
        {
            var query = await _block.ReceiveAsync();
            var end = 12;
            while (query.Buffer[end] != 0)
            {
                end += query.Buffer[end] + 1;
            }

            var answer = query.Buffer[..(end + 5)].Concat(new byte[] { 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 127, 0, 0, 9 }).ToArray();
            answer[2] = 0x81;
            answer[3] = 0x80;
            Array.Fill(answer, (byte)0, 6, 6);
            answer[7] = 1;
            await _block.SendAsync(answer, query.RemoteEndPoint);
        }
    }
}
