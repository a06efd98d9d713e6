/*
 * Entry point that parses the command line and, on success, builds and runs an ASP.NET Core host
 * exposing three gRPC services. The host wires up Serilog file logging, Akka actors, Sqlite
 * persistence and the upstream gRPC clients. In service mode it adds client notification and
 * Windows service hosting. IsService is decided first, because the content root and several
 * registrations depend on it.
 */
using System.Diagnostics;
using CommandLine;
using LanvoTec.ClientNotification;
using LanvoTec.Handlers;
using LanvoTec.Serilog;
using LanvoTec.Services.DigitalPlaformClient;
using Garrato.BlobStore.Actors;
using Garrato.BlobStore.Client;
using Garrato.BlobStore.Client.Service;
using Garrato.BlobStore.Client.Service.Configuration;
using Garrato.BlobStore.Client.Service.Grpc;
using Garrato.BlobStore.Client.Service.Services;
using Garrato.BlobStore.Grpc.Common;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Persistence.Sqlite;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using Garrato.BlobStore.Persistence.Sqlite.Services;
using Akka.DependencyInjection;
using Garrato.BlobStore.Persistence.Sqlite.Actors;
using Serilog.Events;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Serilog.Core;

public class Program
{
    /// <summary>
    /// WithParsedAsync runs Application.Run only when parsing succeeds; on a parse error
    /// CommandLineParser prints help instead.
    /// </summary>
    private static async Task Main(string[] args) =>
        await Parser.Default.ParseArguments<ApplicationOptions>(args)
            .WithParsedAsync(Application.Run);
        
}

public static class Application
{
    /// <summary>
    /// Used both as the Windows service name and as the notification client name.
    /// </summary>
    const string ApplicationName = "LanvoTec.BlobService.Client";

    /// <summary>
    /// Set once at the start of Run; GetContentRoot reads it, so it must be assigned before that
    /// call.
    /// </summary>
    private static bool IsService { get; set; }

    public static async Task<int> Run(ApplicationOptions options)
    {
        IsService = !Debugger.IsAttached && !options.IsConsoleApplication;
        // WebApplication.CreateBuilder uses the current directory as its default content root, so
        // this decides where configuration files and relative paths resolve.
        Directory.SetCurrentDirectory(GetContentRoot());

        var builder = CreateHostBuilder(options);
        
        var app = builder.Build();

        // Swagger endpoints are exposed only in the Development environment.
        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI();   
        }

        app.MapGrpcService<BlobStoreGrpcServer>();
        app.MapGrpcService<BlobStoreMaintenanceGrpcServer>();
        app.MapGrpcService<BlobStoreUtilitiesService>();

        await app.RunAsync();
        return 0;
    }

    private static WebApplicationBuilder CreateHostBuilder(
        ApplicationOptions options)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls();
        
        // Grpc namespaces are filtered to Warning to reduce noise. Text and JSON log files go
        // under the content root in "logs" and "logs/json", and text logs are kept for 31 days.
        builder.Host.UseLanvoTecLogging(new LoggingLevelSwitch(LogEventLevel.Information), cfg =>
        {
            cfg.NamespaceFilters.Add("Grpc", LogEventLevel.Warning);
            cfg.NamespaceFilters.Add("Grpc.Net.Client", LogEventLevel.Warning);
            cfg.FileLoggingEnabled = true;
            cfg.FileLoggingFormat = Path.Combine(GetContentRoot(), "logs", "LanvoTec-BlobStore-Client-.log");
            cfg.FileLoggingRetainDays = 31;
            cfg.FileTemplate =
                "{Timestamp:u} [{Level:u3}] {Message:lj} {Properties:j}{NewLine}{Exception}";
            cfg.JsonFileLoggingEnabled = true;
            cfg.JsonFileLoggingFormat = Path.Combine(GetContentRoot(), "logs/json", "BlobStore-.log");

            // Console logging is enabled only while a debugger is attached.
            if (Debugger.IsAttached)
            {
                cfg.ConsoleLogEnabled = true;
                cfg.ConsoleTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj} {NewLine}{Exception}";
            }
        });

        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddGrpc(configure =>
        {
            // These limits match the 64 MiB set on the upstream gRPC clients, so large chunk
            // messages pass both ways.
            configure.MaxReceiveMessageSize = 64 * 1024 * 1024;
            configure.MaxSendMessageSize = 64 * 1024 * 1024;
            configure.Interceptors.Add<LogScopeInterceptor>();
        });
        builder.Services.AddSwaggerGen();

        builder.Services.AddAkkaInternal();
        
        builder.Services.AddSingleton<ICleanupLockService, CleanupLockService>();

        // Callbacks let actor code create these actors by type. StoreChunkDispatcherActor is given
        // this same factory instance.
        builder.Services.AddSingleton<IActorFactory>(sp =>
        {
            var actorFactory = new DefaultActorFactory();

            actorFactory.RegisterCallBack<StoreChunkDispatcherActor>((system, _) =>
                StoreChunkDispatcherActor.Props(
                    DependencyResolver.For(system).Resolver, actorFactory));

            // ChunkContainerActor creation needs at least two arguments, passed to Props as
            // strings; fewer throws IndexOutOfRangeException.
            actorFactory.RegisterCallBack<ChunkContainerActor>((system, args) =>
                ChunkContainerActor.Props(DependencyResolver.For(system).Resolver, args[0].ToString(),
                    args[1].ToString()));

            return actorFactory;
        });
        

        builder.Services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>((httpClient) =>
        {
            // A missing "LinkClientUrl" setting makes new Uri throw ArgumentNullException when the
            // client is first created.
            httpClient.BaseAddress = new Uri(builder.Configuration["LinkClientUrl"]!);
        });
        
        builder.Services.AddPushServiceClient();
        builder.Services.AddPullServiceClient();
        
        
        // Client notification is registered only in service mode; its URL is LinkClientUrl
        // followed by "/clientLink".
        if (IsService)
        {
            builder.Services.AddClientNotification(c =>
            {
                c.LanvoTecUrl = builder.Configuration["LinkClientUrl"] + "/clientLink";
                c.ClientName = ApplicationName;
                c.MessageTypes.Add("LanvoTec.BlobService");
            });
        }

        builder.Services.AddSingleton<ApplicationOptions>(options);
        builder.Services.AddTransient<AuthHandler>();
        builder.Services.AddPushLogsOnRequestFromServer();
        builder.Services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>((httpClient) =>
        {
            httpClient.BaseAddress = new Uri(builder.Configuration["LinkClientUrl"]!);
        });
        
        builder.Services.GetBlobStore(builder.Configuration);

        builder.Services.AddTransient<IRefCountService, AdjustRefCountService>();
        
        builder.Services.AddTransient<IUpstreamBlobStoreResolver, ConfigurationUpstreamBlobStoreResolver>();
        builder.Services.AddSingleton<ISqliteProvider, SqliteProvider>();
        builder.Services.AddTransient<IBlobStorePersistence, SqliteBlobStorePersistence>();
        builder.Services.AddTransient<IPullClientCallbackHandlers, PullClientCallbackHandlers>();
        builder.Services.AddTransient<IFileService, FileService>();
        builder.Services.AddTransient<ISyncPullClient, GrpcBlobStoreSyncPullClient>();
        // Hosted services start in registration order, so ConfigureBlobStoreService starts before
        // PrepareDatabaseService.
        builder.Services.AddHostedService<ConfigureBlobStoreService>();
        builder.Services.AddHostedService<PrepareDatabaseService>();

        // Windows service hosting is added only when Run decided the process is a service.
        if (IsService)
        {
            builder.Services.AddWindowsService(i => { i.ServiceName = ApplicationName; });
        }

        return builder;
    }

    /// <summary>
    /// In console mode this returns the current directory. As a service it returns the directory of
    /// the running executable, for example the folder holding the .exe rather than the directory
    /// the service manager started it in.
    /// </summary>
    public static string GetContentRoot()
    {
        if (!IsService)
        {
            return Directory.GetCurrentDirectory();
        }

        return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!;
    }
}
