using System.Net;
using System.Text;
using LanvoTec.Client.API.Infrastructure.Entities;
using static LanvoTec.Tests.ClientApi.ClientApiFixture;

namespace LanvoTec.Tests.ClientApi;

/// <summary>
/// 018 started as its own process, in a new folder with an activation file, against stubs/Cloud.
/// </summary>
[Collection("ClientApi")]
public class ClientApiProcessTests
{
    readonly ClientApiFixture _f;

    public ClientApiProcessTests(ClientApiFixture fixture) => _f = fixture;

    [Fact]
    public async Task Unattended_activation_stores_the_installation_and_removes_the_file()
    {
        var (folder, http) = StartClient("CODE-A");

        await Until(async () => (await http.GetAsync("InstallationInfo/installationId")).IsSuccessStatusCode);
        Assert.Equal(A.ToString(), await http.GetStringAsync("InstallationInfo/installationId"));
        await Until(() => !File.Exists(Path.Combine(folder, "InstallationActivation")));
    }

    [Fact]
    public async Task An_unknown_code_is_refused_and_no_token_comes_without_an_installation_the_cloud_accepts()
    {
        var (folder, http) = StartClient("CODE-UNKNOWN");

        await Until(() => _f.CloudOutput.Contains("Refused activation code CODE-UNKNOWN"));
        Assert.True(File.Exists(Path.Combine(folder, "InstallationActivation")));
        var token = await http.GetAsync("Token");
        Assert.Equal(HttpStatusCode.BadRequest, token.StatusCode);
        Assert.Contains("not activated", await token.Content.ReadAsStringAsync());

        await Seed(folder, new Installation { InstallationId = P, Identity = PUser.ToString(), Name = "P" }, "wrong");
        var refused = await http.GetAsync("ForceNewToken");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("refused", await refused.Content.ReadAsStringAsync());
    }

    (string, HttpClient) StartClient(string activationCode)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "InstallationActivation"), activationCode + "\n");
        var url = $"http://127.0.0.1:{FreePort()}/";
        var settings = _f.Settings().Select(s => $"--{s.Key}={s.Value}");
        _f.Start(folder, "LanvoTec.Client.API.dll", new StringBuilder(), new[] { "--console", "--urls", url }.Concat(settings).ToArray());
        return (folder, new HttpClient { BaseAddress = new Uri(url) });
    }
}
