/*
 * Starts the move client: it parses command-line arguments into ApplicationOptions, then builds a
 * host that serves gRPC over HTTP/2, writes rolling text and JSON logs, and registers the SQLite
 * transfer database, HTTP clients and move services. Run picks one of three ways to run the host:
 * integration test, Windows service or console. In each of them the startup callback migrates the
 * database and then initializes MoveFolderHelper with the host's services. Static members hold the
 * builder, the running host and the options, so other code can reach them and stop the host.
 */
using CommandLine;
using LanvoTec.ClientNotification;
using LanvoTec.RunAsService;
using LanvoTec.Serilog;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Utils;
using LorriNo.FileHash;
using LorriNo.FileHash.SHA256Hash;
using LorriNo.Move.Client.Extensions;
using LorriNo.Move.Client.FileSystem;
using LorriNo.Move.Client.Helpers;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Repositories;
using LorriNo.Move.Client.Services.AcknowledgingService;
using LorriNo.Move.Client.Services.BackgroundWorkerSynchronizationService;
using LorriNo.Move.Client.Services.CancelTransmissionService;
using LorriNo.Move.Client.Services.Config;
using LorriNo.Move.Client.Services.ErrorService;
using LorriNo.Move.Client.Services.Filter;
using LorriNo.Move.Client.Services.Malware;
using LorriNo.Move.Client.Services.MoveServer;
using LorriNo.Move.Client.Services.NotificationService;
using LorriNo.Move.Client.Services.Unpackaging;
using LorriNo.Move.Client.Services.WebSocketClientService;
using LorriNo.Move.Client.Services.Grpc;
using LorriNo.Move.Client.Services.Scanning;
using Serilog;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.ObjectPool;
using Microsoft.Extensions.Options;
using MediatR;
using Polly;
using LorriNo.Move.Client.Services;
using Serilog.Context;


namespace LorriNo.Move.Client;

public class Program
{
    /// <summary>
    /// Shared for the whole process; on the integration-test path Run does not build it, so the
    /// caller must assign it before calling Run.
    /// </summary>
    public static IHostBuilder HostBuilder = null;
    /// <summary>
    /// Assigned only in the integration-test callback, so StopApplication works only after that
    /// path has started the host.
    /// </summary>
    public static IHost RunningHost = null;
    /// <summary>
    /// Holds the integration-test run task, so the host's lifetime can be awaited outside Run.
    /// </summary>
    public static Task RUN;
    /// <summary>
    /// Set once at the start of Run; GetContentRoot reads it, so anything calling GetContentRoot
    /// before Run sees false.
    /// </summary>
    public static bool IsService { get; private set; } = false;
    public static ApplicationOptions ApplicationOptions { get; private set; }

    public static async Task<int> Main(string[] args)
    {
        // A parse failure, including a help or version request, skips Run and makes the process
        // exit with 1.
        var result = await Parser.Default.ParseArguments<ApplicationOptions>(args)
            .MapResult((ApplicationOptions o) => Run(o), errors => Task.FromResult(1));

        return result;
    }

    public static async Task<int> Run(ApplicationOptions o)
    {
        // An attached debugger forces console mode even without --console.
        IsService = !Debugger.IsAttached && !o.IsConsoleApplication;

        ApplicationOptions = o;
        // Must come after IsService is set, since GetContentRoot reads it; as a service, relative
        // paths then resolve against the executable's folder, while in console mode this leaves
        // the directory unchanged.
        Directory.SetCurrentDirectory(GetContentRoot());

        try
        {
            if (!ApplicationOptions.IsIntegrationTest)
            {
                HostBuilder = CreateHostBuilder(o);
            }

            if (ApplicationOptions.IsIntegrationTest)
            {
                RUN = HostBuilder.RunConsoleAsync(async host =>
                {
                    RunningHost = host;
                    await host.MigrateDbContext();
                    MoveFolderHelper.Initialize(host.Services);
                });
                await RUN;
                return 0;
            }

            if (IsService)
            {
                await HostBuilder.RunWindowsServiceAsync(
                    async host =>
                    {
                        await host.MigrateDbContext();
                        MoveFolderHelper.Initialize(host.Services);
                    },
                    ServiceInfoHelper.GetServiceInfo("LorriNo.Move.Client", Assembly.GetExecutingAssembly()),
                    60);

            }
            else
            {
                await HostBuilder.RunConsoleAsync(async host =>
                {
                    await host.MigrateDbContext();
                    MoveFolderHelper.Initialize(host.Services);
                });
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Errors from building or running the host are shown only on the console here, and the
            // process exits with 1.
            Console.WriteLine(ex);
            return 1;
        }
    }

    public static async Task StopApplication()
    {
        await RunningHost.StopAsync();
    }

    public static IHostBuilder CreateHostBuilder(ApplicationOptions o)
    {
        return Host.CreateDefaultBuilder()
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.ConfigureKestrel((context, options) =>
                {
                    // The loopback port applies only when configuration defines no Kestrel
                    // endpoints; any configured endpoints replace it entirely.
                    if (!context.Configuration.GetSection("Kestrel:Endpoints").Exists())
                    {
                        options.Listen(System.Net.IPAddress.Loopback, 5281, listen =>
                        {
                            // HTTP/2 alone is required for gRPC on a plain-text endpoint, because
                            // without TLS there is no protocol negotiation.
                            listen.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http2;
                        });
                    }
                });

                webBuilder.ConfigureServices(services =>
                {
                    services.AddGrpc(configure =>
                    {
                        // 16 * 1024 * 1024 = 16,777,216 bytes in each direction.
                        configure.MaxReceiveMessageSize = 16 * 1024 * 1024;
                        configure.MaxSendMessageSize = 16 * 1024 * 1024;
                    });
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
            .UseLanvoTecLogging(config =>
            {
                // Text and JSON logs go to separate folders under the content root, and files
                // older than 31 days are removed.
                config.FileLoggingEnabled = true;
                config.FileLoggingFormat = Path.Combine(GetContentRoot(), "logs", "Move-Client-.log");
                config.JsonFileLoggingEnabled = true;
                config.JsonFileLoggingFormat = Path.Combine(GetContentRoot(), Path.Combine("logs", "json"), "Move-Client-.log");
                config.FileLoggingRetainDays = 31;
                config.ConsoleTemplate = "{Timestamp:u} [{Level:u3}] {Message:lj} {NewLine}{Exception}";
            })
            .ConfigureServices((context, services) =>
            {
                // The command-line URL wins over configuration, and the ??= writes the configured
                // value back into o, so the ApplicationOptions singleton registered below carries
                // the resolved URL.
                string clientUrl = o.LinkClientUrl ??= context.Configuration.GetValue<string>("LinkClientUrl");

                services.Configure<MoveClientOptions>(options =>
                {
                    options.ClientUrl = clientUrl;
                    // The command line also wins over configuration here, but unlike the URL the
                    // result is not written back into o.
                    options.TempFolderPath = o.TempFolderPath ?? context.Configuration.GetValue<string>("TempFolderPath");
                });

                services.AddClientNotification((options) =>
                {
                    options.ClientName = "LorriNo.Move.Client";
                    options.LanvoTecUrl = clientUrl + "/clientLink";
                    options.MessageTypes.Add("LorriNo.Move.ConfigChanged");
                    options.MessageTypes.Add("LorriNo.Move");
                    options.MessageTypes.Add("LorriNo.Move.MalwarePackageScanned");
                    options.MessageTypes.Add("LorriNo.Move.CancelTransmission");
                });

                services.AddHttpClient<IProcessingStatusService, ProcessingStatusService>((serviceProvider, httpClient) =>
                {
                    var linkClient = serviceProvider.GetRequiredService<IOptions<MoveClientOptions>>();
                    // This runs each time the typed client is created, so a missing ClientUrl
                    // fails at resolution time rather than at startup.
                    if (linkClient.Value?.ClientUrl != null)
                    {
                        httpClient.BaseAddress = new Uri(linkClient.Value?.ClientUrl!);
                    }
                    else
                    {
                        throw new ArgumentNullException("The uri for LanvoTec client is not set.");
                    }
                })
                 .AddTransientHttpErrorPolicy(p =>
                 {
                     // Transient failures (5xx, 408 or HttpRequestException) are retried twice,
                     // after waiting 1 s and then 2 s, so a request makes at most three attempts.
                     return p.WaitAndRetryAsync(
                         2,
                         t => TimeSpan.FromSeconds(t)
                     );
                 });

                services.AddMediatR(config => config.RegisterServicesFromAssembly(Assembly.GetExecutingAssembly()));
                services.AddDbContext<FileTransferContext>(options =>
                {
                    // Reads the static ApplicationOptions set by Run rather than the parameter o,
                    // and does so each time a context is created.
                    options.UseSqlite(
                           FileTransferContext.InitializeSQLiteConnection(
                               ApplicationOptions.DatabaseName,
                               ApplicationOptions.UseOldDb),
                           sqlOptions =>
                           {
                               sqlOptions.MigrationsAssembly(typeof(Program).GetTypeInfo().Assembly.GetName().Name);
                               // The timeout is in seconds.
                               sqlOptions.CommandTimeout(100);
                           });
                    options.ConfigureWarnings(warnings =>
                    {
                        // Keeps migrations that cannot run inside a transaction from logging a
                        // warning each time the database is migrated.
                        warnings.Ignore(RelationalEventId.NonTransactionalMigrationOperationWarning);
                    });
                });

                // Exposes one shared ObjectPool<StringBuilder>, built from the ObjectPoolProvider
                // already in the container.
                services.AddSingleton(sp =>
                {
                    var objectPoolProvider = sp.GetRequiredService<ObjectPoolProvider>();
                    var policy = new StringBuilderPooledObjectPolicy();
                    return objectPoolProvider.Create(policy);
                });

                // Services can inject the same options instance that Run stored, including the
                // write-back of LinkClientUrl.
                services.AddSingleton(o);
                // The base address is built when the client is created, so a null clientUrl throws
                // there.
                services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(httpClient => httpClient.BaseAddress = new Uri(clientUrl));
                // Registers a named client keyed by the interface name, with no base address set.
                services.AddHttpClient(nameof(IMoveServerService));
                services.AddAutoMapper(typeof(Program));
                services.AddSingleton<DbContextProxy<FileTransferContext>>();
                services.AddSingleton<ConfigService>();
                services.AddSingleton<PackageService>();
                services.AddSingleton<MalwareService>();
                services.AddSingleton<PathService>();
                services.AddSingleton<FileSystemHelperFactory>();
                services.AddSingleton<SourceCoordinator>();
                services.AddSingleton<DestinationCoordinator>();
                services.AddSingleton<LiveLinkNotificationCoordinator>();
                services.AddSingleton<ICancelTransmissionService, CancelTransmissionService>();
                services.AddSingleton<IFilterService, FilterService>();
                services.AddSingleton<IBackgroundWorkerSynchronizationService, BackgroundWorkerSynchronizationService>();
                // These keep no state between calls; the move server service keeps its transfer
                // flags per instance.
                services.AddTransient<IMoveConfigsService, MoveConfigsService>();
                services.AddTransient<IErrorService, ErrorService>();
                services.AddTransient<IMoveServerService, MoveServerService>();
                services.AddTransient<IHttpClientHelper, HttpClientHelper>();
                services.AddTransient<IWebSocketClientService, WebSocketClientService>();
                services.AddTransient<IFileTransferRepository, FileTransferRepository>();
                services.AddTransient<IAcknowledgingService, AcknowledgingService>();
                services.AddTransient<INotificationService, NotificationService>();
                services.AddTransient<IFileHashService, FileSHA256Service>();
                services.AddTransient<FileDeliveryHandlerFactory>();
                services.AddTransient<FileReceiverHandlerFactory>();
                services.AddHostedService<MasterFileChangeListener>();
                services.AddHostedService<UnpackFilesListener>();
                services.AddHostedService<ErrorReporterService>();
            });
    }

    public static string GetContentRoot()
    {
        if (IsService)
        {
            return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        }
        else
        {
            return Directory.GetCurrentDirectory();
        }
    }
}

/// <summary>
/// Command-line switches bound by the parser in Main; switches that are left out take the defaults
/// shown, or the type default where none is given.
/// </summary>
public class ApplicationOptions
{
    [Option('t', "temp-folder-path", Required = false, Default = null,
        HelpText = "Overrides default temp folder location")]
    public string TempFolderPath { get; set; }

    [Option('l', "link-url", Required = false, Default = null,
        HelpText = "Determines on which url the move client should find the Link Client")]
    public string LinkClientUrl { get; set; }

    [Option('c', "console", Required = false, Default = false,
        HelpText = "Define this flag if the application should be run in console mode")]
    public bool IsConsoleApplication { get; set; }

    /// <summary>
    /// When no name is given, the database file name defaults to
    /// MoveClientFileTransferContext.sqlite3.
    /// </summary>
    [Option('n', "database-name", Required = false,
        HelpText = "The database name to use", Default = "MoveClientFileTransferContext.sqlite3")]
    public string DatabaseName { get; set; }

    [Option('o', "use-old-db", Required = false,
        HelpText = "Define this flag if the old encrypted db should be used")]
    public bool UseOldDb { get; set; }

    /// <summary>
    /// The value is in seconds and defaults to 60.
    /// </summary>
    [Option('i', "file-scanner-interval", Required = false,
        HelpText = "The interval in seconds between each file scan", Default = 60)]
    public int FileScannerInterval { get; set; }

    [Option('s', "server-url", Required = false, Default = null,
        HelpText = "Determines on which url the move client should the move server")]
    public string ServerUrl { get; set; }

    /// <summary>
    /// When set, Run skips building the host and relies on HostBuilder being assigned beforehand.
    /// </summary>
    [Option('z', "use-for-integration-tests", Required = false, Default = false,
        HelpText = "Determines if client is under integration tests")]
    public bool IsIntegrationTest { get; set; }
}
