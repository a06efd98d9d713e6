/*
 * Registers an Akka actor system named "BlobTransfer" with Serilog-backed logging, and starts the
 * database actor and the fetch-chunk dispatcher actor. Each actor is registered in the actor
 * registry under its type so other code can look it up. Also registers a shared stream
 * materializer built from that actor system.
 */
using Akka.Actor;
using Akka.Hosting;
using Akka.Logger.Serilog;
using Akka.Streams;
using Garrato.BlobStore.Actors;
using Garrato.BlobStore.Persistence.Sqlite.Actors;
using Microsoft.Extensions.DependencyInjection;

namespace Garrato.BlobStore.Client.Service;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddAkkaInternal(
        this IServiceCollection services)
    {
        services.AddAkka("BlobTransfer", configurationBuilder =>
        {
            configurationBuilder.ConfigureLoggers(setup =>
            {
                setup.ClearLoggers();
                setup.AddLogger<SerilogLogger>();
                setup.LogLevel = Akka.Event.LogLevel.InfoLevel;
                setup.LogConfigOnStart = false;
                setup.LogMessageFormatter = typeof(SerilogLogMessageFormatter);
            });

            configurationBuilder.WithActors((system, registry, resolver) =>
            {
                // IActorFactory must already be registered in the container; the null-forgiving
                // operator means a missing registration is not checked here.
                IActorFactory actorFactory = resolver.GetService<IActorFactory>()!;
                var databaseActor = system.ActorOf(DatabaseActor.Props(resolver, actorFactory), "database-actor");
                registry.Register<DatabaseActor>(databaseActor);

                var fetchDispatcher = system.ActorOf(
                    FetchChunkDispatcherActor.Props(resolver),
                    "fetch-chunk-dispatcher");

                // Registration by type means a second Register for the same actor type would
                // replace the lookup target.
                registry.Register<FetchChunkDispatcherActor>(fetchDispatcher);
            });
        });

        // The materializer is created lazily on first resolution and then shared as a singleton.
        services.AddSingleton(sp => sp.GetRequiredService<ActorSystem>().Materializer());
        return services;
    }
}
