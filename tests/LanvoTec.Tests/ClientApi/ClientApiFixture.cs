using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using LanvoTec.Client.API.Infrastructure;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Infrastructure.Messages;
using MediatR;
using LanvoTec.Client.API.Repositories;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ClientProgram = LanvoTec.Client.API.Program;

namespace LanvoTec.Tests.ClientApi;

[CollectionDefinition("ClientApi", DisableParallelization = true)]
public class ClientApiCollection : ICollectionFixture<ClientApiFixture>
{
}

/// <summary>
/// stubs/Cloud as a process with a data file of two installations (P already activated, A waiting
/// for code CODE-A), and 018 started in-process as installation P, in its own working directory.
/// </summary>
public class ClientApiFixture : IAsyncLifetime
{
    public static readonly Guid P = Guid.NewGuid(), PUser = Guid.NewGuid(), A = Guid.NewGuid(), ProtectConfig = Guid.NewGuid();
    readonly string _previousDirectory = Directory.GetCurrentDirectory();
    readonly StringBuilder _cloudOutput = new();
    readonly List<Process> _processes = new();
    public string Root { get; } = Directory.CreateTempSubdirectory().FullName;
    public string CloudUrl { get; } = $"http://127.0.0.1:{FreePort()}/";
    public string Store => Path.Combine(Root, "store");
    public WebApplicationFactory<ClientProgram> Client { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;

    public string CloudOutput { get { lock (_cloudOutput) return _cloudOutput.ToString(); } }

    /// <summary>
    /// Records the carrier detection configuration messages 018 publishes.
    /// </summary>
    public class CarrierRecorder : INotificationHandler<CarrierDetectionConfigurationMessage>
    {
        public static readonly ConcurrentQueue<CarrierDetectionConfigurationMessage> Received = new();

        public Task Handle(CarrierDetectionConfigurationMessage message, CancellationToken ct)
        {
            Received.Enqueue(message);
            return Task.CompletedTask;
        }
    }

    public async Task InitializeAsync()
    {
        File.WriteAllText(Path.Combine(Root, "data.json"), $$"""
            {"installations": [
              {"installationId": "{{P}}", "name": "P", "username": "{{PUser}}", "password": "p-secret"},
              {"installationId": "{{A}}", "name": "A", "username": "{{Guid.NewGuid()}}", "activationCode": "CODE-A"}],
             "configurations": {"GarratoProtect": {"{{ProtectConfig}}": {"description": "dns"} }, "LorriNo.Move": {"{{ProtectConfig}}": {"password": "secret"} } },
             "serviceEndpoints": {"es-client-public-api": "{{CloudUrl}}es"} }
            """);
        Start(Root, "Cloud.dll", _cloudOutput, "--urls", CloudUrl, "--DataFile", Path.Combine(Root, "data.json"), "--StoreFolder", Store);
        using var probe = new HttpClient();
        await Until(async () => (await probe.GetAsync(CloudUrl + "api/v1/ServiceEndpoint/x")).StatusCode == HttpStatusCode.Unauthorized);

        var client = Directory.CreateDirectory(Path.Combine(Root, "client")).FullName;
        await Seed(client, new Installation { InstallationId = P, Identity = PUser.ToString(), Name = "P", OsType = "Linux" }, "p-secret");
        Directory.SetCurrentDirectory(client);
        Client = new WebApplicationFactory<ClientProgram>().WithWebHostBuilder(b => b.UseContentRoot(client)
            .ConfigureAppConfiguration((_, c) => c.AddInMemoryCollection(Settings()))
            .ConfigureServices(s => s.AddTransient<INotificationHandler<CarrierDetectionConfigurationMessage>, CarrierRecorder>()));
        Http = Client.CreateClient();
    }

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        Directory.SetCurrentDirectory(_previousDirectory);
        _processes.ForEach(p => p.Kill(true));
    }

    /// <summary>
    /// The cloud addresses 018 reads, pointing at the stub.
    /// </summary>
    public Dictionary<string, string?> Settings() => new()
    {
        ["GarratoCloud:BaseUrl"] = CloudUrl,
        ["GarratoCloud:AuthenticationUrl"] = CloudUrl + "identity/",
        ["GarratoCloud:LiveLinkUrl"] = CloudUrl,
        ["GarratoCloud:ClientApiUrl"] = CloudUrl,
        ["GarratoCloud:UserPublicUrl"] = CloudUrl + "user/",
        ["GarratoCloud:ConnectionInfo:http"] = CloudUrl,
    };

    /// <summary>
    /// Stores an installation in the database of a client started in folder, as activation does.
    /// </summary>
    public static async Task Seed(string folder, Installation installation, string password)
    {
        var context = new ConfigContext(new DbContextOptionsBuilder<ConfigContext>()
            .UseSqlite(ConfigContext.InitializeSQLiteConnection(Path.Combine(folder, "LanvoTecClient.db"))).Options);
        await context.Database.EnsureCreatedAsync();
        installation.Password = Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
        await new InstallationRepository(context).SetInstallation(installation);
    }

    /// <summary>
    /// Starts a program of the test's output folder with dotnet; its output goes to output.
    /// </summary>
    public void Start(string folder, string dll, StringBuilder output, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        args.ToList().ForEach(info.ArgumentList.Add);
        var process = Process.Start(info)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        _processes.Add(process);
    }

    public static async Task Until(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 150 && !await Try(condition); i++)
        {
            await Task.Delay(200);
        }

        Assert.True(await Try(condition));
    }

    static async Task<bool> Try(Func<Task<bool>> condition)
    {
        try
        {
            return await condition();
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    public static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task Notify(object notification)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(CloudUrl + "notify", notification)).EnsureSuccessStatusCode();
    }

    public async Task<Installation> Installation()
    {
        using var scope = Client.Services.CreateScope();
        return (await scope.ServiceProvider.GetRequiredService<InstallationRepository>().GetInstallation())!;
    }
}
