using System.Text.Json.Nodes;
using Cloud;
using LanvoTec.Celestial.Client.Services;
using LanvoTec.Celestial.Client.Terminal;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.Tests.Celestial;

/// <summary>
/// The Celestial client services against stubs/Cloud's Celestial API, hosted in the test with the
/// two routes of the local LanvoTec client API they call; chunks of 1000 bytes.
/// </summary>
public class CelestialTests : IAsyncLifetime
{
    class Terminal : ITerminalProcessService
    {
    }

    readonly string _root = Directory.CreateTempSubdirectory().FullName;
    readonly Guid _installationId = Guid.NewGuid();
    readonly byte[] _content = Random.Shared.GetItems(new byte[] { 1, 2, 3, 4, 5 }, 2500);
    readonly HttpClient _http = new();
    WebApplication _cloud = null!;
    ServiceProvider _services = null!;
    string _url = null!;

    string Transfer => Path.Combine(_root, "transfer");
    string Store(string path) => Path.Combine(_root, "store", path);
    IFileTransferService Files => _services.GetRequiredService<IFileTransferService>();

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = _root, Args = ["--urls", "http://127.0.0.1:0"] });
        var store = new CloudStore { Data = new CloudData(), Folder = Path.Combine(_root, "store") };
        var token = store.Issue(new CloudInstallation { InstallationId = _installationId });
        builder.Services.AddSingleton(store);
        _cloud = builder.Build();
        CelestialApi.Map(_cloud);
        _cloud.MapGet("/Token", () => token);
        _cloud.MapGet("/config/serviceEndpoint/{name}", (string name) => _url + name);
        await _cloud.StartAsync();
        _url = _cloud.Urls.First() + "/";

        var settings = new Dictionary<string, string?>
        {
            ["FileDownloadSettings:FileTransferDirPath"] = Transfer,
            ["FileDownloadSettings:DefaultChunkSize"] = "1000",
            ["FileDownloadSettings:RetryDelayMs"] = "1",
        };
        var services = new ServiceCollection().AddLogging().AddSingleton<ITerminalProcessService, Terminal>()
            .AddCelestialClientServices(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(c => c.BaseAddress = new Uri(_url));
        _services = services.BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        await _cloud.DisposeAsync();
    }

    /// <summary>
    /// Opens a session that offers _content as name: its session id and file id.
    /// </summary>
    async Task<(Guid Session, Guid File)> Offer(string name)
    {
        var response = await _http.PostAsync($"{_url}celestial/offer?fileName={name}", new ByteArrayContent(_content));
        var words = (await response.Content.ReadAsStringAsync()).Split(' ');
        return (Guid.Parse(words[0]), Guid.Parse(words[1]));
    }

    JsonNode Record(Guid session, Guid file) => JsonNode.Parse(File.ReadAllText(Store($"celestial/{session}/files/{file}.json")))!;

    [Fact]
    public async Task A_file_is_transferred_to_the_client()
    {
        var (session, file) = await Offer("in.bin");

        await Files.TransferFileToClient(session, file, "in.bin", _content.Length);

        Assert.Equal(_content, File.ReadAllBytes(Path.Combine(Transfer, "in.bin")));
        Assert.True((bool)Record(session, file)["verified"]!);
        Assert.True((bool)Record(session, file)["isSuccess"]!);
        Assert.Equal(Path.Combine(Transfer, "in.bin"), (string?)Record(session, file)["filePath"]);
    }

    [Fact]
    public async Task A_file_is_transferred_from_the_client()
    {
        var (session, _) = await Offer("unused.bin");
        var file = Guid.NewGuid();
        File.WriteAllBytes(Path.Combine(_root, "out.bin"), _content);

        await Files.TransferFileFromClient(session, file, Path.Combine(_root, "out.bin"));

        Assert.Equal(_content, File.ReadAllBytes(Store($"celestial/{session}/files/{file}/out.bin")));
        Assert.True((bool)Record(session, file)["verified"]!);
        Assert.True((bool)Record(session, file)["isSuccess"]!);
    }

    [Fact]
    public async Task A_file_whose_hash_does_not_match_is_refused()
    {
        var (session, file) = await Offer("in.bin");

        // Asked for fewer bytes than the cloud holds, the client's hash is not the cloud's.
        await Assert.ThrowsAsync<HttpRequestException>(() => Files.TransferFileToClient(session, file, "in.bin", 2000));

        Assert.False(File.Exists(Path.Combine(Transfer, "in.bin")));
        Assert.False((bool)Record(session, file)["verified"]!);
        Assert.False((bool)Record(session, file)["isSuccess"]!);
    }

    [Fact]
    public async Task A_path_outside_the_transfer_folder_is_refused()
    {
        var (session, file) = await Offer("in.bin");

        await Assert.ThrowsAsync<ArgumentException>(() => Files.TransferFileToClient(session, file, "../in.bin", _content.Length));

        Assert.False(File.Exists(Path.Combine(_root, "in.bin")));
        Assert.False((bool)Record(session, file)["isSuccess"]!);
    }

    [Fact]
    public async Task Session_calls_reach_the_cloud()
    {
        var (session, _) = await Offer("unused.bin");
        var api = _services.GetRequiredService<ICelestialClientApi>();
        var now = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        await api.MarkSessionAsReady(session);
        Assert.Equal("Ready", (string?)JsonNode.Parse(File.ReadAllText(Store($"celestial/{session}/session.json")))!["state"]);
        await api.UpdateInstallationSessionState([session]);
        await api.PostClientUtcTime(now);
        await api.PostResponseData(session, "uptime 12 days\n");
        await api.MarkSessionAsStopped(session, "closed by user");

        var stopped = JsonNode.Parse(File.ReadAllText(Store($"celestial/{session}/session.json")))!;
        Assert.Equal("Stopped", (string?)stopped["state"]);
        Assert.Equal("closed by user", (string?)stopped["reason"]);
        Assert.Equal(_installationId.ToString(), (string?)stopped["installationId"]);
        Assert.Equal("uptime 12 days\n", File.ReadAllText(Store($"celestial/{session}/output.txt")));
        Assert.Contains(session.ToString(), File.ReadAllText(Store($"{_installationId}/celestial/active-sessions.json")));
        Assert.Contains("2026-01-02T03:04:05", File.ReadAllText(Store($"{_installationId}/celestial/client-time.json")));
    }
}
