using System.ServiceProcess;
using EndpointSecurity.Client.Config;
using EndpointSecurity.Client.Dtos;
using EndpointSecurity.Client.Enums;
using EndpointSecurity.Client.Interface;
using EndpointSecurity.Client.Model;
using EndpointSecurity.Client.OS;
using EndpointSecurity.Client.Workers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace LanvoTec.Tests.Endpoint;

public class EndpointTests
{
    [Theory]
    [InlineData(false, false, EEraAgentSvcStatus.Error)]
    [InlineData(true, true, EEraAgentSvcStatus.ServiceOk)]
    [InlineData(true, false, EEraAgentSvcStatus.ServiceStopped)]
    public async Task The_agent_watchdog_reports_the_agent_state_and_waits_before_a_restart(bool installed, bool running, EEraAgentSvcStatus reported)
    {
        var api = new Api();
        var agent = new Agent(installed, running);
        var worker = new EsetManagementAgentWorker(agent, NullLogger<EsetManagementAgentWorker>.Instance,
            new ServiceCollection().AddSingleton<IEndpointHttpClientService>(api).BuildServiceProvider());

        await worker.StartAsync(default);
        var status = await api.AgentStatus.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await worker.StopAsync(default);

        Assert.Equal(reported, status);
        Assert.False(agent.Started);
    }

    [Theory]
    [InlineData(true, true, "https://example.org/server")]
    [InlineData(false, true, "https://example.org/64")]
    [InlineData(false, false, "https://example.org/32")]
    public void The_installer_is_chosen_by_the_kind_of_operating_system(bool server, bool is64Bit, string expected)
    {
        var config = new ProxyConfiguration { ServerSecurityUri = new("https://example.org/server"),
            EndpointSecurityUri = new("https://example.org/64"), EndpointSecurity32bitUri = new("https://example.org/32") };

        Assert.Equal(new Uri(expected), new Deploy(new Os(server, is64Bit, 0)).Url(config));
    }

    [Theory]
    [InlineData(0, true, "InstallationStarted InstallationCompleted")]
    [InlineData(1603, false, "InstallationStarted InstallationFailed:1603")]
    [InlineData(-1, false, "InstallationStarted InstallationFailed")]
    public async Task The_deployment_status_follows_the_installer_exit(int exitCode, bool success, string posted)
    {
        var api = new Api();

        Assert.Equal(success, await new Deploy(new Os(false, true, exitCode)).Install(api));
        Assert.Equal(posted, string.Join(" ", api.Deployment));
    }

    class Deploy(IOperatingSystem os) : CloudDownloadWorker(null!, null!, os, null!, NullLogger<CloudDownloadWorker>.Instance)
    {
        public Uri Url(ProxyConfiguration config) => GetDownloadUrl(config);
        public Task<bool> Install(IEndpointHttpClientService api) => RunEsetInstaller("eset_installer.exe", api, default);
    }

    /// <summary>
    /// An exit code of -1 makes the installer throw.
    /// </summary>
    class Os(bool server, bool is64Bit, int exitCode) : IOperatingSystem
    {
        public bool Is64Bit() => is64Bit;
        public bool IsWindowsServer() => server;
        public Task<int> RunEsetInstaller(string fileName, CancellationToken ct) =>
            exitCode == -1 ? throw new InvalidOperationException("installer failed") : Task.FromResult(exitCode);
    }

    class Agent(bool installed, bool running) : IEsetManagementAgentService
    {
        public bool Started { get; private set; }
        public bool DoesEraAgentSvcExist() => installed;
        public bool IsEsetManagementAgentRunning() => running;
        public ServiceControllerStatus GetServiceControllerStatus() => throw new NotSupportedException();
        public Task<bool> StartService(CancellationToken ct) => Task.FromResult(Started = true);
        public CancellationToken GetAgentChangedToken() => CancellationToken.None;
    }

    class Api : IEndpointHttpClientService
    {
        public readonly TaskCompletionSource<EEraAgentSvcStatus> AgentStatus = new();
        public readonly List<string> Deployment = new();
        public Task<bool> PostEsetManagementStatus(EraAgentStatusDto status, CancellationToken ct) => Task.FromResult(AgentStatus.TrySetResult(status.EraAgentSvcStatus));
        public Task<bool> PostEsetInstallationStatus(EEsetInstallationStatus status, int progress, CancellationToken ct) => Post($"{status}");
        public Task<bool> PostEsetInstallationStatus(EEsetInstallationStatus status, int progress, int exitCode, CancellationToken ct) => Post($"{status}:{exitCode}");
        Task<bool> Post(string status) { Deployment.Add(status); return Task.FromResult(true); }
        public Task<ProxyConfiguration> GetConfig(CancellationToken ct) => throw new NotSupportedException();
        public Task<bool> PostClientUpdate(ClientInfo clientInfo, CancellationToken ct) => throw new NotSupportedException();
        public Task<bool> PostApacheConfigStatus(ApacheServiceFailed statusChanged, CancellationToken ct) => throw new NotSupportedException();
        public Task<bool> PostClientPortStatus(PortStatusDto portStatus, CancellationToken ct) => throw new NotSupportedException();
        public Task<bool> PostEsetInstallationStatus(EsetDeploymentStatusDto status, CancellationToken ct) => throw new NotSupportedException();
        public Task<bool> PostNetworkInformation(IEnumerable<NetworkInformationDto> info, CancellationToken ct) => throw new NotSupportedException();
    }
}
