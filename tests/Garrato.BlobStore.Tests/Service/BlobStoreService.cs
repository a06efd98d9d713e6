using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using LorriNo.Move.Tests;

namespace Garrato.BlobStore.Tests.Service;

/// <summary>
/// The blob store service (021) started as its users start it, with -c and a storage folder, its
/// upstream a port where nothing answers, or else the one the local LanvoTec client API at link
/// names; the command line (003) runs against it.
/// </summary>
sealed class BlobStoreService : IAsyncDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory().FullName;
    public string Uri { get; private set; } = null!;
    private Process? _process;
    private string? _link;

    public static async Task<BlobStoreService> Start(string? link = null)
    {
        var service = new BlobStoreService { _link = link };
        await service.Restart();
        return service;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task Restart()
    {
        await DisposeAsync();
        Uri = $"http://127.0.0.1:{FreePort()}";

        // Its settings come from the environment, as the test's folder holds another program's appsettings.json.
        var work = Directory.CreateDirectory(Path.Combine(Root, "work")).FullName;
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = work };
        string[] upstream = _link is null ? ["-u", "http://127.0.0.1:1"] : [];
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Garrato.BlobStore.Client.Service.dll"), "-c", "-s", Path.Combine(Root, "store") }.Concat(upstream))
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["Kestrel__Endpoints__Grpc__Url"] = Uri;
        start.Environment["Kestrel__Endpoints__Grpc__Protocols"] = "Http2";
        start.Environment["LinkClientUrl"] = _link ?? "http://127.0.0.1:1";
        _process = Process.Start(start)!;

        for (var i = 0; i < 150 && (await Cli("utilities", "list-blobs")).ExitCode != 0; i++)
        {
            await Task.Delay(200);
        }
    }

    public Task<(int ExitCode, string StdOut, string StdErr)> Cli(params string[] args)
        => ProgramRunner.RunAsync("Garrato.BlobStore.Cli", [.. args, "--uri", Uri]);

    public async Task<Guid> Store(byte[] data)
    {
        var file = Path.Combine(Root, Guid.NewGuid().ToString());
        await File.WriteAllBytesAsync(file, data);
        var (exitCode, stdout, _) = await Cli("store", file);
        Assert.Equal(0, exitCode);
        return Guid.Parse(Regex.Match(stdout, @"Blob store Id: .*?([0-9a-f]{8}-[0-9a-f-]{27})").Groups[1].Value);
    }

    public async Task<byte[]> Fetch(Guid id)
    {
        var file = Path.Combine(Root, "fetched");
        Assert.Equal(0, (await Cli("fetch", "-i", id.ToString(), "-o", file)).ExitCode);
        return await File.ReadAllBytesAsync(file);
    }

    public string[] Containers() => Directory.GetFiles(Path.Combine(Root, "store"), "*.data", SearchOption.AllDirectories);

    public async ValueTask DisposeAsync()
    {
        if (_process is null) return;
        _process.Kill(true);
        await _process.WaitForExitAsync();
    }
}
