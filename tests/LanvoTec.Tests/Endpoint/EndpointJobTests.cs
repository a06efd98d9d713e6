using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EndpointSecurity.Client.Interface;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Tests.ClientApi;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static LanvoTec.Tests.ClientApi.ClientApiFixture;
using EndpointProgram = EndpointSecurity.Client.Program;

namespace LanvoTec.Tests.Endpoint;

/// <summary>
/// The endpoint security client (002) as a process, against stubs/Cloud and 018 started as a process
/// of installation P, with port 2222 of loopback listening and 2223 closed. The first run, started
/// with a saved configuration, is shared.
/// </summary>
[Collection("ClientApi")]
public class EndpointJobTests(ClientApiFixture f)
{
    static Task? _ready;
    static string _link = "", _first = "";
    static readonly StringBuilder FirstOutput = new();
    static TcpListener? _open;

    /// <summary>
    /// A copy of 002's build output, where it keeps its last reports (the test's own output carries
    /// the ASP.NET framework's assemblies in place of the packages 002 runs on).
    /// </summary>
    string Output => Path.Combine(f.Root, "es-bin");

    string Posted(string name) => Path.Combine(f.Store, $"{P}/endpoint-security/{name}");
    JsonNode? Saved() => Read(Path.Combine(_first, "proxy-config.json"));
    string Previous(string name) => Path.Combine(Output, name);

    Task Ready() => _ready ??= Start();

    async Task Start()
    {
        _open = new TcpListener(IPAddress.Loopback, 2222);
        try
        {
            _open.Start();
        }
        catch (SocketException)
        {
            // Another run listens there: reachable all the same.
        }

        Configure(3128, false);
        var folder = Directory.CreateDirectory(Path.Combine(f.Root, "es-link")).FullName;
        await Seed(folder, new Installation { InstallationId = P, Identity = PUser.ToString(), Name = "P", OsType = "Linux" }, "p-secret");
        _link = $"http://127.0.0.1:{FreePort()}";
        f.Start(folder, "LanvoTec.Client.API.dll", new StringBuilder(), ["--console", "--urls", _link, .. f.Settings().Select(s => $"--{s.Key}={s.Value}")]);
        using var http = new HttpClient();
        await Until(async () => (await http.GetAsync(_link + "/config/serviceEndpoint/es-client-public-api")).IsSuccessStatusCode);

        var build = AppContext.BaseDirectory.Replace(Path.Combine("tests", "LanvoTec.Tests"), "EndpointSecurity.Client");
        foreach (var file in Directory.GetFiles(build, "*", SearchOption.AllDirectories).Where(file => !Path.GetFileName(file).StartsWith("Previous")))
        {
            var copy = Path.Combine(Output, Path.GetRelativePath(build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        _first = Run("es-1", FirstOutput, """{"ProxyPort": 3100}""");
        await Until(() => Has(FirstOutput, "LanvoTec connection opened")
            && File.Exists(Previous("PreviousNetworkInformation.json")) && File.Exists(Previous("PreviousPortStatus.json")));
    }

    string Run(string name, StringBuilder output, string? savedConfiguration = null)
    {
        var folder = Directory.CreateDirectory(Path.Combine(f.Root, name)).FullName;
        File.WriteAllText(Path.Combine(folder, "appsettings.json"), $$"""{"LinkClientUrl": "{{_link}}"}""");
        if (savedConfiguration != null)
        {
            File.WriteAllText(Path.Combine(folder, "proxy-config.json"), savedConfiguration);
        }

        f.Start(folder, Path.Combine(Output, "EndpointSecurity.Client.dll"), output, "--console");
        return folder;
    }

    /// <summary>
    /// Sets the endpoint security configuration of the cloud's data file.
    /// </summary>
    void Configure(int port, bool download)
    {
        var file = Path.Combine(f.Root, "data.json");
        var data = JsonNode.Parse(File.ReadAllText(file))!;
        data["configurations"]!["GarratoEndpointSecurity"] = new JsonObject
        {
            ["proxyEnabled"] = true, ["proxyPort"] = port, ["downloadAutomatically"] = download,
            ["endpointSecurityUri"] = f.CloudUrl + "eset/eset_installer.exe",
        };
        File.WriteAllText(file, data.ToJsonString());
    }

    static JsonNode? Read(string file)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(file));
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return null;
        }
    }

    static bool Has(StringBuilder output, string text)
    {
        lock (output) return output.ToString().Contains(text);
    }

    [Fact]
    public async Task The_saved_configuration_is_replaced_by_the_changed_one_from_the_cloud()
    {
        await Ready();

        await Until(() => Saved()?["EndpointSecurityUri"]?.GetValue<string>() == f.CloudUrl + "eset/eset_installer.exe");
        Assert.True(Saved()!["ProxyEnabled"]!.GetValue<bool>());
    }

    [Fact]
    public async Task The_push_topics_fetch_the_configuration_again_and_resend_the_network_cards()
    {
        await Ready();

        Configure(8080, false);
        await f.Notify(new { topic = "GarratoEndpointSecurity.ClientProxyChanged", message = "", serviceNames = new[] { "GarratoEndpointSecurity.Client" } });
        await Until(() => Saved()?["ProxyPort"]?.GetValue<int>() == 8080);
        Configure(8080, true);
        await f.Notify(new { topic = "GarratoEndpoint.ClientDeploy", message = "" });
        await Until(() => Saved()?["DownloadAutomatically"]?.GetValue<bool>() == true);
        File.Delete(Posted("network-information.json"));
        await f.Notify(new { topic = "GarratoEndpoint.RenewNetworkInfo", message = "" });
        await Until(() => File.Exists(Posted("network-information.json")));
    }

    [Fact]
    public async Task The_network_cards_are_posted_and_posted_again_only_on_change()
    {
        await Ready();
        var cards = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        await Until(() => Read(Posted("network-information.json")) != null);
        Assert.Equal(cards.Select(n => n.Name).Order(), Read(Posted("network-information.json"))!.AsArray().Select(n => (string)n!["name"]!).Order());

        File.Delete(Posted("network-information.json"));
        var output = new StringBuilder();
        Run("es-2", output);
        await Until(() => Has(output, "Looking up any previously recorded network information"));
        await Task.Delay(2000);
        Assert.False(Has(output, "Sending network information"));
        Assert.False(File.Exists(Posted("network-information.json")));
    }

    [Fact]
    public async Task The_open_and_the_closed_port_are_reported_and_posted_only_on_change()
    {
        await Ready();

        var posted = Read(Posted("port-status.json"))!;
        Assert.False((bool)posted["blocked2222"]!);
        Assert.True((bool)posted["blocked2223"]!);
        Assert.Equal((int)HttpStatusCode.ServiceUnavailable, (int)posted["httpProxyStatus2223"]!);
        var output = new StringBuilder();
        Run("es-3", output);
        await Until(() => Has(output, "Current port status has already been reported"));
    }

    [Fact]
    public async Task The_installer_download_resumes_with_a_range_and_posts_its_progress()
    {
        await Ready();
        Configure(3128, true);
        var installer = Random.Shared.GetItems<byte>([1, 2, 3], 300_000);
        Directory.CreateDirectory(Path.Combine(f.Store, "eset"));
        File.WriteAllBytes(Path.Combine(f.Store, "eset/eset_installer.exe"), installer);
        var folder = Directory.CreateDirectory(Path.Combine(f.Root, "es-download")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "temp_eset_installer.exe"), installer[..100_000]);
        File.Delete(Posted("deployment-status.log"));

        var previous = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(folder);
        try
        {
            var builder = (IHostBuilder)typeof(EndpointProgram).GetMethod("CreateHostBuilder", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
            using var host = builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?> { ["LinkClientUrl"] = _link })).Build();
            Assert.True(await host.Services.GetRequiredService<IConfigurationService>().UpdateFromRemote(default));
            // Once downloaded, the installer's signature is checked by Windows PowerShell, which is not here.
            await Assert.ThrowsAsync<Win32Exception>(() => host.Services.GetRequiredService<IEsetDownloadService>()
                .DownloadEsetInstaller("eset_installer.exe", new Uri(f.CloudUrl + "eset/eset_installer.exe"), default));
        }
        finally
        {
            Directory.SetCurrentDirectory(previous);
        }

        Assert.Equal(installer, File.ReadAllBytes(Path.Combine(folder, "eset_installer.exe")));
        Assert.Equal(["DownloadStarted 33", "DownloadCompleted 100"],
            File.ReadAllLines(Posted("deployment-status.log")).Select(line => JsonNode.Parse(line)).Select(s => $"{s!["status"]} {s["downloadProgress"]}"));
    }
}
