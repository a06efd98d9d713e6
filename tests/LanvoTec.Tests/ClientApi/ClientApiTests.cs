using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanvoTec.Client.API.HostedServices.LiveLink;
using LanvoTec.Client.API.HostedServices.UpdateServices;
using LanvoTec.Client.API.Model;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using LanvoTec.Utils;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using static LanvoTec.Tests.ClientApi.ClientApiFixture;

namespace LanvoTec.Tests.ClientApi;

/// <summary>
/// 018 started in-process as installation P against stubs/Cloud.
/// </summary>
[Collection("ClientApi")]
public class ClientApiTests
{
    readonly ClientApiFixture _f;
    HttpClient Http => _f.Http;

    public ClientApiTests(ClientApiFixture fixture) => _f = fixture;

    Task Linked() => Until(() => _f.Client.Services.GetRequiredService<IConnectionStatusProvider>().IsConnected());

    Task KeySent() => Until(async () => (await _f.Installation()).RotatingKeys.Any(k => k.PublicKeySentToServer));

    [Fact]
    public async Task Config_routes_answer_from_the_cloud()
    {
        var protect = JsonNode.Parse(await Http.GetStringAsync("config/service/GarratoProtect"))!;
        Assert.Equal("dns", (string?)protect[ProtectConfig.ToString()]!["description"]);
        Assert.Contains("secret", CredentialEncryption.Decrypt(await Http.GetStringAsync("config/service/LorriNo.Move")));
        Assert.Equal(_f.CloudUrl + "identity/", await Http.GetStringAsync("config/AuthServiceUrl"));
        Assert.Equal($"\"{_f.CloudUrl}\"", await Http.GetStringAsync("config/serviceEndpoint/"));
        Assert.Equal(_f.CloudUrl + "es", await Http.GetStringAsync("config/serviceEndpoint/es-client-public-api"));
        Assert.Equal($"\"{_f.CloudUrl}\"", await Http.GetStringAsync("config/ServerAddress/http"));
        var cloud = JsonNode.Parse(await Http.GetStringAsync("config/cloud"))!;
        Assert.Equal(_f.CloudUrl + "user", (string?)cloud["userPublicUrl"]!["uri"]);
    }

    [Fact]
    public async Task An_unknown_service_is_refused()
    {
        var response = await Http.GetAsync("config/service/Nope");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Unknown service", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Token_is_kept_until_a_new_one_is_forced()
    {
        var token = await Http.GetStringAsync("Token");
        Assert.Equal(token, await Http.GetStringAsync("Token"));

        var forced = await Http.GetStringAsync("ForceNewToken");
        Assert.NotEqual(token, forced);
        Assert.Equal(forced, await Http.GetStringAsync("Token"));
    }

    [Fact]
    public async Task Key_rotation_stores_an_ML_KEM_768_key_pair_and_sends_its_public_key_to_the_cloud()
    {
        await KeySent();
        var key = (await _f.Installation()).RotatingKeys.Single();
        var sent = JsonNode.Parse(File.ReadAllText(Path.Combine(_f.Store, P.ToString(), "keys", $"{key.Id}.json")))!;

        Assert.Equal(1184, Convert.FromBase64String(key.PublicKey).Length);
        Assert.Equal(key.PublicKey, (string?)sent["publicKey"]);
        Assert.Equal("MLKEM768", (string?)sent["keyType"]);
    }

    [Fact]
    public async Task InstallationInfo_gives_the_installation_id_and_the_newest_private_key()
    {
        await KeySent();

        Assert.Equal(P.ToString(), await Http.GetStringAsync("InstallationInfo/installationId"));
        Assert.Equal((await _f.Installation()).RotatingKeys.Single().PrivateKey, await Http.GetStringAsync("InstallationInfo/privatekey"));
    }

    [Fact]
    public async Task Encrypt_and_Decrypt_round_trip_and_a_tampered_text_is_refused()
    {
        await KeySent();
        var encrypted = await (await Http.PostAsJsonAsync("Cryptography/Encrypt", new MessageDto { Message = "hello" }))
            .Content.ReadFromJsonAsync<EncryptedMessageDto>();

        var decrypted = await Http.PostAsJsonAsync("Cryptography/Decrypt", encrypted);
        Assert.Equal("hello", (await decrypted.Content.ReadFromJsonAsync<MessageDto>())!.Message);

        var bytes = Convert.FromBase64String(encrypted!.EncryptedMessage);
        bytes[^1] ^= 1;
        var tampered = await Http.PostAsJsonAsync("Cryptography/Decrypt", new EncryptedMessageDto { EncryptedMessage = Convert.ToBase64String(bytes) });
        Assert.Equal(HttpStatusCode.BadRequest, tampered.StatusCode);
    }

    [Fact]
    public async Task A_LiveLink_topic_reaches_the_named_local_clients_and_the_link_status_all_of_them()
    {
        var (protect, other) = (new List<string>(), new List<string>());
        await using var a = await Link("GarratoProtect.Client", protect);
        await using var b = await Link("Other.Client", other);
        await Until(() => Has(protect, "status:True") && Has(other, "status:True"));

        await _f.Notify(new { topic = "GarratoProtect.ConfigChanged", message = "one", serviceNames = new[] { "GarratoProtect.Client" } });
        await _f.Notify(new { topic = "All", message = "all" });

        await Until(() => Has(protect, "GarratoProtect.ConfigChanged:one") && Has(protect, "All:all") && Has(other, "All:all"));
        Assert.False(Has(other, "GarratoProtect.ConfigChanged:one"));
    }

    [Fact]
    public async Task RetrieveLogs_sends_the_client_log_lines_of_the_period_to_the_cloud()
    {
        await Linked();
        var request = new { serviceName = "LanvoTec.Client", start = DateTime.UtcNow.AddHours(-1), length = "02:00:00" };
        await _f.Notify(new { topic = "RetrieveLogs", message = JsonSerializer.Serialize(request) });

        var file = Path.Combine(_f.Store, P.ToString(), "logs", "LanvoTec.Client.log");
        await Until(() => File.Exists(file));
        Assert.Contains("\"@t\"", File.ReadAllText(file));
    }

    [Fact]
    public async Task InstallationChanged_renames_the_installation()
    {
        await Linked();
        await _f.Notify(new { topic = "InstallationChanged", message = "{\"name\":\"Renamed\",\"blobStorageLocation\":\"north\"}" });

        await Until(async () => (await _f.Installation()).Name == "Renamed");
        Assert.Equal("north", (await _f.Installation()).BlobStorageLocation);
    }

    [Fact]
    public async Task CarrierDetection_topics_become_configuration_messages()
    {
        await Linked();
        var id = Guid.NewGuid();
        await _f.Notify(new { topic = "CarrierDetection.Changed", message = $"{{\"id\":\"{id}\"}}" });
        await _f.Notify(new { topic = "CarrierDetection.Deleted", message = id.ToString() });

        await Until(() => CarrierRecorder.Received.Count(m => m.CarrierDetection.Id == id) == 2);
        Assert.Equal(new[] { ConfigurationChangeType.Changed, ConfigurationChangeType.Deleted },
            CarrierRecorder.Received.Where(m => m.CarrierDetection.Id == id).Select(m => m.ChangeType).Order());
    }

    [Fact]
    public async Task NewServiceVersionOrder_marks_updates_available()
    {
        await Linked();
        await _f.Notify(new { topic = "NewServiceVersionOrder", message = "" });

        await Until(() => _f.Client.Services.GetRequiredService<UpdateSynchronizer>().UpdatesAvailable);
    }

    [Fact]
    public async Task The_platform_client_is_served_and_its_reports_reach_the_cloud_and_the_local_clients()
    {
        var client = new LanvoTecClientService(_f.Client.CreateClient());
        var received = new List<string>();
        await using var link = await Link("Desktop.Client", received);

        Assert.Equal(P, await client.GetInstallationId(default));
        Assert.Equal(new Uri(_f.CloudUrl + "es"), await client.GetServerUrl("es-client-public-api", false));
        await client.ReportVersion(new ServiceVersionDto("GarratoProtect", "1.2.3", "/opt"), default);
        await client.ReportServiceStatus("Fetch", new { healthy = true }, default);
        await client.PostDesktopNotification(new NotificationDto("Moved", "3 files", "/out"), default);

        var folder = Path.Combine(_f.Store, P.ToString());
        Assert.Equal("1.2.3", (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "versions", "GarratoProtect.json")))!["version"]);
        Assert.True((bool)JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "status", "Fetch.json")))!["healthy"]!);
        await Until(() => Has(received, "DesktopNotification:{\"Title\":\"Moved\",\"Body\":\"3 files\",\"Location\":\"/out\"}"));
    }

    async Task<HubConnection> Link(string clientName, List<string> received)
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(_f.Client.Server.BaseAddress, $"clientLink?clientName={clientName}"), o =>
            {
                o.HttpMessageHandlerFactory = _ => _f.Client.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        connection.On<string, string?>("NotifyClient", (topic, message) => { lock (received) received.Add($"{topic}:{message}"); });
        connection.On<bool>("LiveLinkStatus", status => { lock (received) received.Add($"status:{status}"); });
        await connection.StartAsync();
        return connection;
    }

    static bool Has(List<string> received, string item)
    {
        lock (received) return received.Contains(item);
    }
}
