using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Fetch.Client.Configuration;
using Fetch.Client.Model;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Tests.ClientApi;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static LanvoTec.Tests.ClientApi.ClientApiFixture;
using FetchProgram = Fetch.Client.Program;

namespace LanvoTec.Tests.Fetch;

/// <summary>
/// The syslog collector (005) from its host builder on a free port, one filter and one sender worker
/// (lines keep their order), against 018 started as a process of installation P and stubs/Cloud,
/// which also serves LinkTransfer. Each test's configuration lets one host through, up to severity
/// Informational.
/// </summary>
[Collection("ClientApi")]
public class FetchTests(ClientApiFixture f)
{
    static Task<string>? _link;
    readonly string _host = "host-" + Guid.NewGuid().ToString("N");
    readonly int _port = FreePort();

    async Task<IHost> Start()
    {
        _link ??= StartClientApi();
        Configure(_host);
        var settings = new Dictionary<string, string?> { ["ShipClientUrl"] = await _link, ["LinkTransferUrl"] = f.CloudUrl,
            ["FetchPort"] = $"{_port}", ["FilterWorkers"] = "1", ["SenderWorkers"] = "1" };
        var builder = (IHostBuilder)typeof(FetchProgram).GetMethod("CreateHostBuilder", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
        var host = builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(settings)).Build();
        await host.StartAsync();
        await Until(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == _port));
        return host;
    }

    void Send(string line)
    {
        using var udp = new UdpClient();
        udp.Send(Encoding.UTF8.GetBytes(line), "127.0.0.1", _port);
    }

    async Task<string> StartClientApi()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        await Seed(folder, new Installation { InstallationId = P, Identity = PUser.ToString(), Name = "P", OsType = "Linux" }, "p-secret");
        var url = $"http://127.0.0.1:{FreePort()}";
        f.Start(folder, "LanvoTec.Client.API.dll", new StringBuilder(), ["--console", "--urls", url, .. f.Settings().Select(s => $"--{s.Key}={s.Value}")]);
        using var http = new HttpClient();
        await Until(async () => (await http.GetAsync(url + "/InstallationInfo/installationId")).IsSuccessStatusCode);
        return url;
    }

    /// <summary>
    /// Sets the cloud's collector configuration: all blocked but lines of host up to Informational (6).
    /// </summary>
    void Configure(string host)
    {
        var file = Path.Combine(f.Root, "data.json");
        var data = JsonNode.Parse(File.ReadAllText(file))!;
        data["configurations"]!["GarratoSyslogCollector"] = JsonNode.Parse($$$"""
            {"id": "{{{Guid.NewGuid()}}}", "data": {"defaultRuleSetting": 0, "exceptions": [{"hostname": "^{{{host}}}$", "message": ".*",
             "severity": 6, "facilities": [{{{string.Join(",", Enumerable.Range(0, 24))}}}], "transferRule": {"providers": []}}]}}
            """);
        File.WriteAllText(file, data.ToJsonString());
    }

    /// <summary>
    /// What LinkTransfer kept under topic that mentions this test's host: headers, then body.
    /// </summary>
    string[][] Kept(string topic)
    {
        var folder = Path.Combine(f.Store, "linktransfer", topic);
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder).Select(File.ReadAllText).Where(t => t.Contains(_host)).Select(t => t.Split("\n\n", 2)).ToArray()
            : [];
    }

    [Fact]
    public async Task A_line_like_FetchTestMessage_reaches_LinkTransfer_with_topic_syslog()
    {
        using var fetch = await Start();

        Send($"<134>1 {DateTimeOffset.UtcNow:yyyy-MM-ddTHH:mm:ss.ffffffK} {_host} - - - - Fetch test message");

        await Until(() => Kept("syslog").Length == 1);
        var (headers, body) = (Kept("syslog")[0][0], Kept("syslog")[0][1]);
        Assert.Equal("Garrato-Transfer-Version: 1\nGarrato-Transfer-Topic: syslog\nGarrato-Transfer-MIME: text/log", headers);
        Assert.Matches($@"^<134>1 \d{{4}}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{{6}}Z {_host} - - - - Fetch test message$", body);
    }

    [Fact]
    public async Task Only_lines_of_the_allowed_host_up_to_its_severity_arrive_and_a_line_that_is_not_syslog_does_not()
    {
        using var fetch = await Start();

        foreach (var line in new[] { $"<131>1 - {_host} - - - - one", $"<135>1 - {_host} - - - - two", $"<131>1 - {_host}-b - - - - three",
                     $"<135>1 - {_host}-b - - - - four", $"not syslog from {_host}", $"<132>Oct  1 22:14:15 {_host} six" })
        {
            Send(line);
        }

        await Until(() => Kept("syslog").Length == 2);
        Assert.Equal(["one", "six"], Kept("syslog").Select(k => k[1].Split(' ').Last()).Order());
    }

    [Fact]
    public async Task A_changed_configuration_applies_after_its_topic_without_a_restart()
    {
        using var fetch = await Start();
        Configure(_host + "-b");
        // Sent again until the link through 018 is up and 005 has taken the new configuration.
        await Until(async () =>
        {
            await f.Notify(new { topic = "GarratoSyslogCollector.ConfigChanged", message = "", serviceNames = new[] { "GarratoSyslogCollector.Client" } });
            return fetch.Services.GetRequiredService<ConfigurationContext>().FetchConfiguration.Data.Exceptions.SingleOrDefault()?.Hostname == $"^{_host}-b$";
        });
        Send($"<131>1 - {_host} - - - - before");
        Send($"<131>1 - {_host}-b - - - - after");

        await Until(() => Kept("syslog").Length == 1);
        Assert.EndsWith($"{_host}-b - - - - after", Kept("syslog")[0][1]);
    }

    /// <summary>
    /// The first report goes 15 seconds after the start, the next ones every 15 minutes.
    /// </summary>
    [Fact]
    public async Task Traffic_per_host_and_severity_reaches_LinkTransfer_with_topic_syslog_metadata()
    {
        File.Delete("Metadata.json");
        using var fetch = await Start();

        Send($"<131>1 - {_host} - - - - sent");
        Send($"<135>1 - {_host} - - - - dropped");
        Send($"<131>1 - {_host}-b - - - - dropped");
        Send("not syslog");

        await Until(() => Kept("syslog-metadata").Length == 1);
        var (headers, body) = (Kept("syslog-metadata")[0][0], JsonNode.Parse(Kept("syslog-metadata")[0][1])!["DeviceTraffic"]!);
        Assert.Contains("Garrato-Transfer-Topic: syslog-metadata\nGarrato-Transfer-MIME: application/json", headers);
        string Lines(string host, string counts) => string.Join(",", body[host]![counts]!.AsArray().Select(n => (int)n!));
        Assert.Equal(("0,0,0,1,0,0,0,1", "0,0,0,1,0,0,0,0"), (Lines(_host, "LinesBySeverity"), Lines(_host, "LinesSentBySeverity")));
        Assert.Equal(("0,0,0,1,0,0,0,0", "0,0,0,0,0,0,0,0"), (Lines(_host + "-b", "LinesBySeverity"), Lines(_host + "-b", "LinesSentBySeverity")));
        Assert.Equal(("0,0,0,0,0,1,0,0", "0,0,0,0,0,0,0,0"), (Lines("127.0.0.1", "LinesBySeverity"), Lines("127.0.0.1", "LinesSentBySeverity")));
    }

    [Fact]
    public void Two_equal_configurations_whose_rule_names_several_providers_compare_equal()
    {
        FetchConfigData Data() => new() { Exceptions = [new TransferException { Facilities = [], TransferRule = new TransferRules
            { Providers = [Guid.Parse("7fffffff-0000-0000-0000-000000000000"), Guid.Parse("00000001-0000-0000-0000-000000000000")] } }] };

        Assert.True(Data().Equals(Data()));
    }

    [Fact]
    public async Task The_status_report_reaches_the_client_api_which_passes_it_to_the_cloud()
    {
        var status = Path.Combine(Directory.CreateDirectory(Path.Combine(f.Store, $"{P}/status")).FullName, "Fetch.json");
        File.Delete(status);

        using var fetch = await Start();

        await Until(() => File.Exists(status) && File.ReadAllText(status).Contains("\"Has configuration\": true"));
    }
}
