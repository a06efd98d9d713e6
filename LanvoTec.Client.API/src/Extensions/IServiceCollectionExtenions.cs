/*
 * Extension methods that fill the dependency injection container with the SQLite-backed
 * ConfigContext, API behavior and controller options, repositories, typed HTTP clients with their
 * message-handler pipelines, and scoped health and version services. Each method returns the same
 * collection, so calls can be chained.
 */
using System;
using System.Net.Http;
using System.Reflection;
using LanvoTec.Client.API.Infrastructure;
using LanvoTec.Client.API.Infrastructure.Handlers;
using LanvoTec.Client.API.Infrastructure.MessageHandlers;
using LanvoTec.Client.API.Services;
using LanvoTec.Client.API.Services.Authentication;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Client.API.Services.Config;
using LanvoTec.Client.API.Services.InstallationInfo;
using LanvoTec.Client.API.Services.UnattendedInstallation;
using LanvoTec.Handlers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LanvoTec.Client.API.HostedServices.CarrierDetection.Services;
using Microsoft.Extensions.Caching.Memory;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Client.API.Services.Cryptography;


namespace LanvoTec.Client.API.Extensions
{
    /// <summary>
    /// Extension methods for the IServiceCollection interface.
    /// </summary>
    public static class IServiceCollectionExtenions
    {
        internal static IServiceCollection AddCustomDbContext(this IServiceCollection services)
        {
            // The options lambda runs when a context's options are built, not at registration, so
            // Program.ApplicationOptions must be populated before a ConfigContext is first
            // resolved.
            services.AddDbContext<ConfigContext>(options =>
            {
                options.UseSqlite(ConfigContext.InitializeSQLiteConnection(Program.ApplicationOptions.DatabaseName), sqlOptions =>
                {
                    // Migrations are looked up in the assembly that contains Startup.
                    sqlOptions.MigrationsAssembly(typeof(Startup).GetTypeInfo().Assembly.GetName().Name);
                });
            },
            ServiceLifetime.Scoped  //Showing explicitly that the DbContext is shared across the HTTP request scope (graph of objects started in the HTTP request)
            );

            return services;
        }

        internal static IServiceCollection AddCustomOptions(this IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<ApiBehaviorOptions>(options =>
            {
                // Replaces the default response for failed model validation: the model-state
                // errors go into a ValidationProblemDetails whose Instance is the request path,
                // and it is returned as a 400.
                options.InvalidModelStateResponseFactory = context =>
                {
                    var problemDetails = new ValidationProblemDetails(context.ModelState)
                    {
                        Instance = context.HttpContext.Request.Path,
                        Status = StatusCodes.Status400BadRequest,
                        Detail = "Please refer to the errors property for additional details."
                    };

                    // Restricts content negotiation for this response to the problem+json and
                    // problem+xml media types.
                    return new BadRequestObjectResult(problemDetails)
                    {
                        ContentTypes = { "application/problem+json", "application/problem+xml" }
                    };
                };
            });

            return services;
        }

        internal static IServiceCollection AddCustomControllers(this IServiceCollection services, IConfiguration configuration)
        {

            services.AddControllers(options =>
            {
                // Because the filter is added by type, MVC creates it through type activation, so
                // its constructor dependencies come from the container.
                options.Filters.Add(typeof(Infrastructure.Filters.HttpGlobalExceptionFilter));
                // Input formatters are tried in order and the first one that can read the request
                // wins, so inserting at index 0 lets RawRequestBodyFormatter claim a body before
                // the default formatters do.
                options.InputFormatters.Insert(0, new RawRequestBodyFormatter());
            });

            return services;
        }


        internal static IServiceCollection AddRepositories(this IServiceCollection services)
        {
            // Repositories are transient, so each consumer gets its own instance. AddMemoryCache
            // registers a single IMemoryCache that is shared across the application.
            services.AddTransient<TokenRepository>();
            services.AddTransient<InstallationRepository>();
            services.AddMemoryCache();
            services.AddTransient<UpdateRepository>();

            return services;
        }


        internal static IServiceCollection AddNamedHttpClients(this IServiceCollection services, IConfiguration configuration)
        {
            // Registered as a singleton, so one instance is shared across the whole application.
            services.AddSingleton<LanvoTec.Client.API.Services.Authentication.AuthCoordinator>();
            // Typed client for the auth service with a 10-minute timeout, far longer than the
            // HttpClient default of 100 seconds.
            services.AddHttpClient<IAuthService, AuthService>(client =>
            {
                client.Timeout = TimeSpan.FromMinutes(10);
            })
            .ConfigurePrimaryHttpMessageHandler(LanvoTec.Handlers.HttpClientHandlers.CompressionHandler);

            services.AddTransient<AuthHandler>();
            services.AddTransient<BrotliCompressionDelegatingHandler>();

            services.AddTransient<TransientErrorRetryHandler>(sp => new TransientErrorRetryHandler(sp.GetRequiredService<ILogger<TransientErrorRetryHandler>>()));

            // Handlers added with AddHttpMessageHandler run in the order they were added,
            // outermost first. Here the retry handler wraps AuthHandler, so each retried attempt
            // passes through AuthHandler again before reaching the compression primary handler.
            services.AddHttpClient<IConfigService>().
                ConfigurePrimaryHttpMessageHandler(HttpClientHandlers.CompressionHandler).
                AddHttpMessageHandler<TransientErrorRetryHandler>().
                AddHttpMessageHandler<AuthHandler>();

            services.AddHttpClient<IServiceVersionOrderService>().
                ConfigurePrimaryHttpMessageHandler(HttpClientHandlers.CompressionHandler).
                AddHttpMessageHandler<TransientErrorRetryHandler>().
                AddHttpMessageHandler<AuthHandler>();

            // From here on, the clients keep the default primary handler instead of the
            // compression handler.
            services.AddHttpClient<IRuntimeInformationShoreReportService>().
                AddHttpMessageHandler<TransientErrorRetryHandler>().
                AddHttpMessageHandler<AuthHandler>();

            services.AddHttpClient<IServiceVersionShoreReportService>().
                AddHttpMessageHandler<TransientErrorRetryHandler>().
                AddHttpMessageHandler<AuthHandler>();

            services.AddHttpClient<IInstallationInfoService>().
                AddHttpMessageHandler<TransientErrorRetryHandler>().
                AddHttpMessageHandler<AuthHandler>();

            services.AddHttpClient<ICarrierDetectionReporter>().
                AddHttpMessageHandler<TransientErrorRetryHandler>().
                AddHttpMessageHandler<AuthHandler>();

            // This client gets retries but no AuthHandler, as does the download-installer client
            // below.
            services.AddHttpClient<IUnattendedInstallationService>().
                AddHttpMessageHandler<TransientErrorRetryHandler>();

            // Named client for log retrieval. BrotliCompressionDelegatingHandler is added last, so
            // it is innermost and sees each request just before the primary handler sends it.
            services.AddHttpClient("LanvoTecRetrieveLogsHandler").
                AddHttpMessageHandler<TransientErrorRetryHandler>().
                AddHttpMessageHandler<AuthHandler>().
                AddHttpMessageHandler<BrotliCompressionDelegatingHandler>();

            services.AddHttpClient<IDownloadInstallerService, DownloadInstallerService>().
                AddHttpMessageHandler<TransientErrorRetryHandler>();

            // Maps each service interface to its concrete class. With the default container, a
            // single resolve of an interface uses the last registration made for it.
            services.AddTransient<IConfigService, ConfigService>();
            services.AddTransient<IServiceVersionOrderService, ServiceVersionOrderService>();
            services.AddTransient<IRuntimeInformationShoreReportService, RuntimeInformationShoreReportService>();
            services.AddTransient<IServiceVersionShoreReportService, ServiceVersionShoreReportService >();
            services.AddTransient<IInstallationInfoService, InstallationInfoService >();
            services.AddTransient<ICarrierDetectionReporter, CarrierDetectionReporter>();
            services.AddTransient<IUnattendedInstallationService, UnattendedInstallationService>();

            return services;
        }

        /// <summary>
        /// Registers the scoped health services.
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        internal static IServiceCollection AddHealthServices(this IServiceCollection services)
        {
            // Scoped, so one instance per request scope is shared by everything resolved in that
            // scope.
            services.AddScoped<INetworkService, NetworkService>();
            services.AddScoped<IRuntimeInfoService, RuntimeInfoService>();
            services.AddScoped<ILanvoTecServiceVersion, FileLanvoTecServiceVersion>();

            return services;
        }

        /// <summary>
        /// Registers the scoped service version services.
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        internal static IServiceCollection AddServiceVersionServices(this IServiceCollection services)
        {
            services.AddScoped<IServiceVersionService, ServiceVersionService>();
            // IRuntimeInfoService is also registered in AddHealthServices. If both methods run, a
            // single resolve gets the later registration, and an IEnumerable resolve gets both.
            services.AddScoped<IRuntimeInfoService, RuntimeInfoService>();

            return services;
        }
    }
}
