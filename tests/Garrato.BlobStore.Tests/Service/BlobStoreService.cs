using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using LorriNo.Move.Tests;

namespace Garrato.BlobStore.Tests.Service;

/// <summary>
/// The blob store service (021) started as its users start it, with -c and a storage folder, its
/// upstream a port where nothing answers; the command line (003) runs against it.
/// </summary>
sealed class BlobStoreService : IAsyncDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory().FullName;
    public string Uri { get; private set; } = null!;
    private Process? _process;

    public static async Task<BlobStoreService> Start()
    {
        var service = new BlobStoreService();
        await service.Restart();
        return service;
    }

    public async Task Restart()
    {
        await DisposeAsync();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Uri = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        var work = Directory.CreateDirectory(Path.Combine(Root, "work")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), Path.Combine(work, "appsettings.json"), true);
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = work };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Garrato.BlobStore.Client.Service.dll"), "-c", "-u", "http://127.0.0.1:1", "-s", Path.Combine(Root, "store") })
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["Kestrel__Endpoints__Grpc__Url"] = Uri;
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
