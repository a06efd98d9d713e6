using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text;
using LanvoTec.Utils;

namespace LorriNo.Move.Tests.Service;

[CollectionDefinition("MoveService")]
public class MoveServiceCollection : ICollectionFixture<MoveServiceFixture>
{
}

/// <summary>
/// The Move service (004) started as its users start it, with -c in an empty folder, against an
/// in-test local LanvoTec API that serves its token and its configurations; no Move server answers.
/// </summary>
public class MoveServiceFixture : IAsyncLifetime
{
    public static readonly Guid Outbox = Guid.NewGuid(), Broken = Guid.NewGuid();
    public string Root { get; } = Directory.CreateTempSubdirectory().FullName;
    public ConcurrentDictionary<Guid, object> Configs { get; } = new();
    public string ApiUrl { get; private set; } = null!;
    public int FreshTokens;
    string _uri = null!;
    readonly HttpListener _api = new();
    Process _service = null!;

    public static object Config(string name, string location) => new
    {
        name, isSource = true, location, filter = new { includeGlobs = new[] { "**/*" }, excludeGlobs = Array.Empty<string>() }
    };

    public async Task InitializeAsync()
    {
        File.WriteAllText(Path.Combine(Root, "file"), "");
        Configs[Outbox] = Config("Outbox", Path.Combine(Root, "out"));
        Configs[Broken] = Config("Broken", Path.Combine(Root, "file", "in"));

        ApiUrl = FreeUrl();
        _api.Prefixes.Add(ApiUrl + "/");
        _api.Start();
        _ = Task.Run(Serve);

        _uri = FreeUrl();

        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Directory.CreateDirectory(Path.Combine(Root, "work")).FullName, RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "LorriNo.Move.Client.dll"), "-c", "-l", ApiUrl, "-i", "1", "-s", "http://127.0.0.1:1" })
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["Kestrel__Endpoints__Cli__Url"] = _uri;
        start.Environment["Kestrel__Endpoints__Cli__Protocols"] = "Http2";
        _service = Process.Start(start)!;
        _service.BeginOutputReadLine();
        await Until(async () => (await Cli("status")).ExitCode == 0);
    }

    public async Task DisposeAsync()
    {
        _service.Kill(true);
        await _service.WaitForExitAsync();
        _api.Close();
        Directory.Delete(Root, true);
    }

    /// <summary>
    /// The routes of the local API the service calls: its token, a fresh token and its configurations.
    /// </summary>
    async Task Serve()
    {
        while (_api.IsListening)
        {
            var context = await _api.GetContextAsync();
            var answer = context.Request.Url!.AbsolutePath switch
            {
                "/Token" => "token",
                "/ForceNewToken" => Interlocked.Increment(ref FreshTokens).ToString(),
                "/config/service/LorriNo.Move" => CredentialEncryption.Encrypt(JsonSerializer.Serialize(Configs)),
                _ => null
            };
            context.Response.StatusCode = answer == null ? 404 : 200;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer ?? ""));
            context.Response.Close();
        }
    }

    public static string FreeUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        return url;
    }

    public Task<(int ExitCode, string StdOut, string StdErr)> Cli(params string[] args)
        => ProgramRunner.RunAsync("LorriNo.Move.Client.Cli", [.. args, "--uri", _uri]);

    public static async Task Until(Func<Task<bool>> condition, int seconds = 30)
    {
        for (var i = 0; i < seconds * 5 && !await condition(); i++)
        {
            await Task.Delay(200);
        }

        Assert.True(await condition());
    }
}
