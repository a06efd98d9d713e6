using System.Diagnostics;
using Garrato.BlobStore.Tests.Service;

namespace Garrato.BlobStore.Tests.Sync;

[CollectionDefinition("Upstream")]
public class UpstreamCollection : ICollectionFixture<Upstream>;

/// <summary>
/// stubs/Cloud, the upstream blob store among its servers, and the local LanvoTec client API (018)
/// activated against it, each started as a process on a free port; a blob store service started with
/// Link asks 018 for its upstream and token.
/// </summary>
public sealed class Upstream : IAsyncLifetime
{
    private readonly List<Process> _processes = [];
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    public string Link { get; } = $"http://127.0.0.1:{BlobStoreService.FreePort()}/";

    public async Task InitializeAsync()
    {
        var cloud = $"http://127.0.0.1:{BlobStoreService.FreePort()}/";
        File.WriteAllText(Path.Combine(_root, "data.json"), $$"""
            {"installations": [{"installationId": "{{Guid.NewGuid()}}", "name": "G", "username": "{{Guid.NewGuid()}}", "activationCode": "CODE"}]}
            """);
        File.WriteAllText(Path.Combine(_root, "InstallationActivation"), "CODE");
        Start("Cloud.dll", "--urls", cloud, "--DataFile", Path.Combine(_root, "data.json"), "--StoreFolder", Path.Combine(_root, "store"));
        Start("LanvoTec.Client.API.dll", "--console", "--urls", Link, $"--GarratoCloud:BaseUrl={cloud}",
            $"--GarratoCloud:AuthenticationUrl={cloud}identity/", $"--GarratoCloud:ClientApiUrl={cloud}", $"--GarratoCloud:LiveLinkUrl={cloud}");

        using var http = new HttpClient();
        for (var i = 0; i < 150 && !(await http.GetAsync(Link + "Token").ContinueWith(t => t.IsCompletedSuccessfully && t.Result.IsSuccessStatusCode)); i++)
        {
            await Task.Delay(200);
        }
    }

    private void Start(string dll, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _root, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        args.ToList().ForEach(start.ArgumentList.Add);
        var process = Process.Start(start)!;
        process.BeginOutputReadLine();
        _processes.Add(process);
    }

    public Task DisposeAsync()
    {
        _processes.ForEach(process => process.Kill(true));
        return Task.CompletedTask;
    }
}
