/*
 * Parses the command line, builds a generic host and runs it either as a Windows service or as a
 * console app, migrating the database through a callback in both cases. The host uses Autofac as
 * its container and serves CliGrpcServer over gRPC. It also writes file and JSON logs, plus
 * console logs in console runs, and registers HTTP and gRPC clients, a SQLite SyncContext, the
 * Akka actor system and several hosted services. IsService is set in Main before anything reads
 * it, and both GetContentRoot and the logging setup depend on it, so it must be set before
 * CreateHostBuilder is called.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using CommandLine;
using LanvoTec.ClientNotification;
using LanvoTec.Handlers;
using LanvoTec.RunAsService;
using LanvoTec.Serilog;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Utils;
using LorriNo.Sync.Client.Infrastructure;
using LorriNo.Sync.Client.Infrastructure.Interceptors;
using LorriNo.Sync.Client.Infrastructure.RuntimeMigrations;
using LorriNo.Sync.Client.Options;
using LorriNo.Sync.Client.Services.BlobStoreCleanup;
using LorriNo.Sync.Client.Services.DataImport;
using LorriNo.Sync.Client.Services.Grpc;
using LorriNo.Sync.Client.Services.ReportService;
using LorriNo.Sync.Client.Services.TokenService;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Services.Storage;
using LorriNo.Sync.Client.Services.BlobTransferSync;
using LorriNo.Sync.Client.Services.CarrierDetectionServices;
using LorriNo.Sync.Client.Actors;
using LorriNo.Sync.Client.Actors.CarrierDetection;
using LorriNo.Sync.Client.Actors.ConfigurationPoller;
using LorriNo.Sync.Client.Actors.Destination;
using LorriNo.Sync.Client.Actors.Destination.DownloadBlobs.Reporters;
using LorriNo.Sync.Client.Actors.ErrorReporting;
using LorriNo.Sync.Client.Actors.MalwarePoller;
using LorriNo.Sync.Client.Actors.Source;
using LorriNo.Sync.Client.Actors.StateManagement;
using LorriNo.Sync.BlobTransferStatus;
using LorriNo.Sync.Synchronizer.Services.DownloadRevisionService;
using LorriNo.Sync.Synchronizer.Services.MalwareHashStoreService;
using LorriNo.Sync.Synchronizer.Services.StateService;
using LorriNo.Sync.Synchronizer.Services.UploadRevisionService;
using Garrato.BlobStore.Client;
using Garrato.BlobStore.Grpc;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.ObjectPool;
using Polly;
using Akka.DependencyInjection;
using Akka.Hosting;


namespace LorriNo.Sync.Client
{
    public static class Program
    {
        static bool IsService { get; set; }

        public static async Task Main(string[] args)
        {
            // Lets HttpClient and gRPC channels use HTTP/2 without TLS, which a gRPC client needs
            // when its address uses plain http; it is set first so it is in place before any
            // client is created.
            AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2UnencryptedSupport", true);

            await Parser.Default.ParseArguments<ApplicationOptions>(args)
                .WithParsedAsync(async applicationOptions =>
                {
                    // A run under a debugger always counts as a console run, whatever the options
                    // say; otherwise the console option alone decides.
                    IsService = !System.Diagnostics.Debugger.IsAttached && !applicationOptions.IsConsoleApplication;

                    // A Windows service starts with the system directory as its working directory,
                    // so the process switches to the executable's folder, and relative paths such
                    // as the SQLite data source then resolve there. In a console run
                    // GetContentRoot returns the current directory, so this changes nothing.
                    Directory.SetCurrentDirectory(GetContentRoot());

                    if (applicationOptions == null)
                    {
                        throw new ArgumentNullException(nameof(applicationOptions));
                    }

                    var builder = CreateHostBuilder(applicationOptions);

                    // Both branches pass the same MigrateDbContext callback, so the schema is
                    // migrated however the host runs.
                    if (IsService)
                    {
                        // Register the service's name here
                        await builder.RunWindowsServiceAsync(async host => { await host.MigrateDbContext(); },
                            ServiceInfoHelper.GetServiceInfo("LorriNo.Sync.Client", System.Reflection.Assembly.GetExecutingAssembly()), 60);
                    }
                    else
                    {
                        await builder.RunConsoleAsync(
                            async host => { await host.MigrateDbContext(); });
                    }
                }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the configured builder without building it, and Main chooses how to run it; the
        /// chain is held in logger only so it can be returned.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(ApplicationOptions applicationOptions)
        {
            var logger = Host.CreateDefaultBuilder()
                .UseServiceProviderFactory(new AutofacServiceProviderFactory())
                .ConfigureContainer<ContainerBuilder>(ConfigureContainer)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // The web host exposes CliGrpcServer as a gRPC endpoint; routing must be
                    // enabled before UseEndpoints maps it.
                    webBuilder.ConfigureServices(services =>
                    {
                        services.AddGrpc();
                    });
                    webBuilder.Configure(app =>
                    {
                        app.UseRouting();

                        app.UseEndpoints(endpoints =>
                        {
                            endpoints.MapGrpcService<CliGrpcServer>();
                        });
                    });
                })
                .UseLanvoTecLogging(cfg =>
                {
                    // Log files go under the content root, so a service writes them beside its
                    // executable rather than in its start directory; plain-text files are kept for
                    // 31 days.
                    cfg.FileLoggingEnabled = true;
                    cfg.FileLoggingFormat =
                        Path.Combine(GetContentRoot(), "logs", "Sync-Client-.log");
                    cfg.FileLoggingRetainDays = 31;
                    cfg.FileTemplate = "{Timestamp:u} [{Level:u3}] {Message:lj} {Properties:j}{NewLine}{Exception}";

                    cfg.JsonFileLoggingEnabled = true;
                    cfg.JsonFileLoggingFormat =
                        Path.Combine(GetContentRoot(), "logs/json", "Sync-Client-.log");

                    // A service has no console, so console logging is turned on only for console
                    // runs.
                    if (!IsService)
                    {
                        cfg.ConsoleLogEnabled = true;
                        cfg.ConsoleTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj} {Properties:j}{NewLine}{Exception}";
                    }

                    // Outside debug mode, events from the GRPC namespace are held to Warning and
                    // above. Debug mode clears that filter so gRPC detail comes through, and holds
                    // Microsoft namespaces to Warning instead.
                    cfg.NamespaceFilters.Add("GRPC", Serilog.Events.LogEventLevel.Warning);

                    if (applicationOptions.Debug)
                    {
                        cfg.NamespaceFilters.Clear();
                        cfg.NamespaceFilters.Add("Microsoft", Serilog.Events.LogEventLevel.Warning);
                    }
                    cfg.PropertiesToRemove = new[] { "Thread", "LogSource", "ActorPath" };
                })
                .ConfigureServices((hostContext, services) =>
                {
                    // Copies the parsed command-line values into the options system so services
                    // that inject IOptions<ApplicationOptions> see them; only these four fields
                    // are copied, and any others keep their defaults.
                    services.AddOptions<ApplicationOptions>().Configure(ao =>
                    {
                        ao.Debug = applicationOptions.Debug;
                        ao.IsConsoleApplication = applicationOptions.IsConsoleApplication;
                        ao.RemoteFileStoreType = applicationOptions.RemoteFileStoreType;
                        ao.FileScannerWaitTime = applicationOptions.FileScannerWaitTime;
                    });

                    services.AddAkkaInternal(hostContext.Configuration);

                    services.AddMediatR(config => { config.RegisterServicesFromAssemblies(typeof(Program).Assembly, typeof(CarrierChangeStatusServiceNotifier).Assembly); });

                    // ConfigurationOptions is bound from the root of the configuration, not from a
                    // section.
                    services.Configure<ConfigurationOptions>(hostContext.Configuration);

                    services.AddPushLogsOnRequestFromServer();

                    // Typed client for ILanvoTecClientService, wrapped in the retry policy; if
                    // ShipClientUrl is missing, new Uri throws when the client is first created
                    // rather than at startup.
                    AddGarratoRetryPolicy(services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(httpClient =>
                        {
                            httpClient.BaseAddress = new Uri(hostContext.Configuration["ShipClientUrl"]);
                        }));

                    // Delegating handlers run in the order they are added, so a request passes
                    // AuthHandler, then GZipCompressionDelegatingHandler, then the retry handler
                    // added last, which resends from that point without rerunning the outer two.
                    // The five-minute timeout covers the whole send, retries included.
                    AddGarratoRetryPolicy(services.AddHttpClient("dr-sync-public-ws", (client) =>
                        {
                            client.Timeout = TimeSpan.FromMinutes(5); // we accept long delay on these service requests
                        })
                        .ConfigurePrimaryHttpMessageHandler(HttpClientHandlers.CompressionHandler)
                        .AddHttpMessageHandler<AuthHandler>()
                        .AddHttpMessageHandler<GZipCompressionDelegatingHandler>());

                    // Uses the same handlers and timeout as the client above but has no retry
                    // policy, so a failed request reaches the caller at once.
                    services.AddHttpClient("dr-sync-public-ws-metadata", (client) =>
                        {
                            client.Timeout = TimeSpan.FromMinutes(5); // we accept long delay on these service requests
                        })
                        .ConfigurePrimaryHttpMessageHandler(HttpClientHandlers.CompressionHandler)
                        .AddHttpMessageHandler<AuthHandler>()
                        .AddHttpMessageHandler<GZipCompressionDelegatingHandler>();

                    // Sets send and receive limits of 16 × 1024 × 1024 = 16,777,216 bytes on this
                    // process's own gRPC server.
                    services.AddGrpc(configure =>
                    {
                        configure.MaxReceiveMessageSize = 16 * 1024 * 1024;
                        configure.MaxSendMessageSize = 16 * 1024 * 1024;
                    });
                    // The BlobStore client channel gets the same 16 MiB limits and is addressed by
                    // BlobTransferGrpcUrl; as with ShipClientUrl, a missing key makes new Uri
                    // throw when the client is built.
                    services.AddGrpcClient<BlobStore.BlobStoreClient>((sp, configure) =>
                    {
                        configure.Address = new Uri(hostContext.Configuration["BlobTransferGrpcUrl"]);
                        configure.ChannelOptionsActions.Add(options =>
                        {
                            options.MaxReceiveMessageSize = 16 * 1024 * 1024;
                            options.MaxSendMessageSize = 16 * 1024 * 1024;
                        });
                    });

                    services.AddTransient<IGrpcBlobStoreClient, GrpcBlobStoreClient>();

                    // Runs while services are registered, so it happens before the host is built.
                    SyncContext.InitializeDatabase();

                    services.AddDbContext<SyncContext>(options =>
                    {
                        // The relative file name resolves against the working directory that Main
                        // set; migrations are looked up in this assembly, and both interceptors
                        // are attached to every context built with these options.
                        options.UseSqlite("Data Source=SyncContext.sqlite3;Pooling=False", sqlOptions =>
                        {
                            sqlOptions.MigrationsAssembly(typeof(Program).Assembly.GetName().Name);
                        }).AddInterceptors(new ReplaceTableNameInterceptor(), new SqlitePragmaConnectionInterceptor());
                    });

                    // Register object pool provider
                    services.TryAddSingleton<ObjectPoolProvider, DefaultObjectPoolProvider>();

                    // Register StringBuilder pool
                    services.AddSingleton(sp =>
                    {
                        // Builds one shared ObjectPool<StringBuilder> from whichever
                        // ObjectPoolProvider is registered; TryAddSingleton above leaves any
                        // earlier provider registration in place.
                        var provider = sp.GetRequiredService<ObjectPoolProvider>();
                        var policy = new StringBuilderPooledObjectPolicy();
                        return provider.Create(policy);
                    });

                    // Subscribes to notifications at ShipClientUrl plus /clientLink for the three
                    // listed message types.
                    services.AddClientNotification(options =>
                    {
                        options.LanvoTecUrl = hostContext.Configuration["ShipClientUrl"] + "/clientLink";
                        options.ClientName = "LorriNo.Sync.Client";
                        options.MessageTypes.Add("LorriNo.Sync.ConfigChanged");
                        options.MessageTypes.Add("LorriNo.Sync");
                        options.MessageTypes.Add("LorriNo.Sync.MalwarePackageScanned");
                    });

                    services.AddTransient<IBlobTransferMaintenanceService, BlobTransferMaintenanceService>();

                    // IFileStore is also registered in SqliteModule through Autofac. Whichever
                    // registration is applied last decides which one resolves.
                    services.AddTransient<IFileStore, SqliteFileStore>();
                    services.AddTransient<ISyncDownloadReporter, SyncDownloadReporter>();

                    // The generic host starts hosted services in the order they are registered
                    // here.
                    services.AddHostedService<BlobTransferStatusService>();
                    services.AddHostedService<DataImportService>();
                    services.AddHostedService<BlobStoreCleanupBackgroundService>();
                    services.AddHostedService<ChunkDeleteProcessorBackgroundService>();
                });

            return logger;
        }

        /// <summary>
        /// Retries transient HTTP failures (network errors, 5xx and 408) up to 15 times, waiting
        /// min(15, 3 × attempt) seconds between tries: 3, 6, 9 and 12 seconds, then 15 seconds for
        /// attempts 5 through 15, which adds up to 195 seconds of waiting in all.
        /// </summary>
        public static IHttpClientBuilder AddGarratoRetryPolicy(this IHttpClientBuilder builder)
        {
            return builder.AddTransientHttpErrorPolicy((policyBuilder) =>
            {
                return policyBuilder.WaitAndRetryAsync(15, (retryAttempt) =>
                    {
                        return TimeSpan.FromSeconds(Math.Min(15, 3 * retryAttempt));
                    });
            });
        }

        /// <summary>
        /// Autofac applies these modules after copying in the ConfigureServices registrations, so a
        /// service registered both ways resolves to the module's registration.
        /// </summary>
        private static void ConfigureContainer(HostBuilderContext context, ContainerBuilder builder)
        {
            builder.RegisterModule(new CommonModule());
            builder.RegisterModule(new RestModule());
            builder.RegisterModule(new SqliteModule());
            builder.RegisterModule(new BlobTransferStatus.BlobTransferStatusModule());
        }

        internal static string GetContentRoot()
        {
            // A service uses the folder of its own executable, because its working directory is
            // not the install folder; a console run keeps the working directory.
            if (IsService)
            {
                return Path.GetDirectoryName(System.Diagnostics
                    .Process.GetCurrentProcess().MainModule.FileName);
            }
            else
            {
                return Directory.GetCurrentDirectory();
            }
        }
    }
}
