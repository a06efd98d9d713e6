/*
 * Registers the Akka actor system "SyncClient" with the host, sending Akka's logs to Serilog at a
 * level taken from configuration. It starts the top-level actors under fixed names and stores each
 * one in the actor registry, so other code can look it up by type. Carrier detection starts in a
 * later step than the rest.
 */
using Akka.Actor;
using Akka.Event;
using Akka.Hosting;
using Akka.DependencyInjection;
using Akka.Logger.Serilog;
using LogLevel = Akka.Event.LogLevel;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;
using LorriNo.Sync.Client.Actors;
using LorriNo.Sync.Client.Actors.CarrierDetection;
using LorriNo.Sync.Client.Actors.ConfigurationPoller;
using LorriNo.Sync.Client.Actors.Destination;
using LorriNo.Sync.Client.Actors.ErrorReporting;
using LorriNo.Sync.Client.Actors.MalwarePoller;
using LorriNo.Sync.Client.Actors.Source;
using LorriNo.Sync.Client.Actors.StateManagement;

namespace LorriNo.Sync.Client;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddAkkaInternal(this IServiceCollection services, IConfiguration configuration)
    {
        // IActorFactory resolves to a new DependencyResolverActorFactory on each request.
        services.AddTransient<IActorFactory, DependencyResolverActorFactory>();

        services.AddAkka("SyncClient", configurationBuilder => {

            configurationBuilder.ConfigureLoggers(setup =>
            {
                // Remove existing loggers
                setup.ClearLoggers();

                // Configure Akka.NET logging level
                setup.LogLevel = GetAkkaLogLevel(configuration);

                // Disable configuration logging on start
                setup.LogConfigOnStart = false;

                // Add Serilog logger
                setup.AddSerilogLogging(true);
            });

            configurationBuilder.WithActors((system, registry, resolver) =>
            {
                // Each actor is created through dependency injection, either through
                // DependencyResolver.For(system) or through the resolver passed in. Its name is
                // fixed, so its path is /user/error-reporting and so on.
                registry.Register<ErrorReportingActor>(
                    system.ActorOf(DependencyResolver.For(system).Props<ErrorReportingActor>(), "error-reporting"));

                registry.Register<ConfigurationPollerActor>(
                    system.ActorOf(resolver.Props<ConfigurationPollerActor>(), "configuration-poller"));

                registry.Register<StateManagerActor>(
                    system.ActorOf(DependencyResolver.For(system).Props<StateManagerActor>(), "state-manager"));

                // StoppingStrategy stops any child of the supervisor that throws instead of
                // restarting it, so a failing child is not rerun with fresh state.
                var sourceSupervisorProps = resolver.Props<SourceTaskSupervisorActor>()
                    .WithSupervisorStrategy(SupervisorStrategy.StoppingStrategy);
                registry.Register<SourceTaskSupervisorActor>(system.ActorOf(sourceSupervisorProps, "source-task-supervisor"));

                var destinationSupervisorProps = resolver.Props<DestinationTaskSupervisorActor>()
                    .WithSupervisorStrategy(SupervisorStrategy.StoppingStrategy);
                registry.Register<DestinationTaskSupervisorActor>(
                    system.ActorOf(destinationSupervisorProps, "destination-task-supervisor"));

                registry.Register<MalwarePollerActor>(
                    system.ActorOf(DependencyResolver.For(system).Props<MalwarePollerActor>(), "malware-poller"));
            });

            // Carrier detection is started in its own StartActors step, after the WithActors group
            // above, as it looks the supervisors up when it is created; an actor's lookups in its
            // constructor find only the actors registered before it.
            configurationBuilder.StartActors((system, registry, resolver) =>
            {
                registry.Register<CarrierDetectionActor>(
                    system.ActorOf(DependencyResolver.For(system).Props<CarrierDetectionActor>(), "carrier-detection"));
            });
        });

        // Returns the same collection so calls can be chained.
        return services;
    }

    /// <summary>
    /// Maps .NET logging level to Akka.NET LogLevel
    /// </summary>
    private static LogLevel GetAkkaLogLevel(IConfiguration configuration)
    {
        // A missing key gives null, which falls through to the default InfoLevel, and any value
        // not listed below does the same.
        var serilogLevel = configuration["Serilog:MinimumLevel:Default"];

        // Matching ignores case because of ToLowerInvariant: "Verbose" maps to DebugLevel, since
        // Akka has no finer level, and "Fatal" maps to ErrorLevel.
        return serilogLevel?.ToLowerInvariant() switch
        {
            "trace" or "verbose" => LogLevel.DebugLevel,
            "debug" => LogLevel.DebugLevel,
            "information" or "info" => LogLevel.InfoLevel,
            "warning" or "warn" => LogLevel.WarningLevel,
            "error" => LogLevel.ErrorLevel,
            "fatal" or "critical" => LogLevel.ErrorLevel,
            _ => LogLevel.InfoLevel
        };
    }
}
