/*
 * Routes chunk store requests to one active chunk container child, creating it on demand under a
 * new date-based file path and telling the parent which container is active. Handling
 * CloseContainer or ContainerFileMissing clears the active container so the next store starts a
 * fresh one; a missing-file report also replays the original command at once. The actor also
 * answers path queries: it generates a new pair of chunk paths, or turns a partial path into a
 * full one under the configured chunk store root. It creates a service scope when built and
 * disposes it when stopped.
 */
using Akka.Actor;
using Akka.DependencyInjection;
using Akka.Event;
using Garrato.BlobStore.Actors;
using Garrato.BlobStore.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;

namespace Garrato.BlobStore.Persistence.Sqlite.Actors;

public sealed class StoreChunkDispatcherActor : ReceiveActor
{
    private readonly IActorFactory _actorFactory;
    private readonly IServiceScope _scope;
    /// <summary>
    /// Null means no container is active, so the next StoreChunk creates one before forwarding.
    /// </summary>
    private IActorRef? _chunkContainerActor = null;
    private readonly BlobStoreOptions _configuration;
    private readonly ILoggingAdapter _log = Context.GetLogger();

    public StoreChunkDispatcherActor(IServiceProvider serviceProvider, IActorFactory actorFactory)
    {
        _actorFactory = actorFactory;
        // The scope lives as long as the actor and is disposed in PostStop.
        _scope = serviceProvider.CreateScope();
        _configuration = serviceProvider.GetRequiredService<BlobStoreOptions>();

        Receive<ChunkContainerActor.StoreChunk>(HandleStoreChunk);
        Receive<CloseContainer>(HandleContainerClosed);
        Receive<ChunkContainerActor.ContainerFileMissing>(HandleContainerFileMissing);
        Receive<GenerateChunkFilepath>(HandleGenerateChunkFilepath);
        Receive<ConvertPartialToFullChunkFilePath>(HandleConvertPartialToFullChunkFilePath);
    }

    protected override void PreStart()
    {
        base.PreStart();
        // The parent starts from "no active container" and hears of each change through
        // ActiveContainerChanged.
        Context.Parent.Tell(new ActiveContainerChanged(null));
    }

    protected override void PostStop()
    {
        _scope.Dispose();
    }

    private void HandleStoreChunk(ChunkContainerActor.StoreChunk command)
    {
        if (_chunkContainerActor is null)
        {
            var (chunkId, filePath, partialDbPath) = CreateChunkFile();

            _chunkContainerActor = _actorFactory.CreateActor<ChunkContainerActor>(Context, $"chunk-container-{chunkId}", filePath, partialDbPath);
            Context.Parent.Tell(new ActiveContainerChanged(partialDbPath));
        }

        // The command is stamped with this dispatcher, and Forward keeps the original sender, so
        // the container can reply to the requester.
        command.Dispatcher = Self;
        _chunkContainerActor.Forward(command);
    }

    private (Guid ChunkId, string FilePath, string PartialDbPath) CreateChunkFile()
    {
        Guid chunkId = Guid.NewGuid();
        // Builds a relative path of year, month and day folders plus "{guid}.data"; format "00"
        // pads month and day to two digits, e.g. month 3 becomes "03".
        string partialDbPath = Path.Combine(DateTime.Now.Year.ToString("00"), DateTime.Now.Month.ToString("00"), DateTime.Now.Day.ToString("00"), $"{chunkId}.data");
        string dbPath = PartialToFullChunkFilePath(partialDbPath);
        return (chunkId, dbPath, partialDbPath);
    }

    private string PartialToFullChunkFilePath(string partialPath)
    {
        // With no ChunkStorePath, Path.Combine with "" returns the partial path unchanged.
        return Path.Combine(_configuration.ChunkStorePath ?? "", partialPath);
    }

    private void HandleContainerClosed(CloseContainer command)
    {
        // The reference is cleared before the old container is stopped, so any later store creates
        // a new container.
        _chunkContainerActor = null;
        Context.Parent.Tell(new ActiveContainerChanged(null));

        // PoisonPill is queued behind messages the container has already received, so those are
        // handled before it stops.
        command.Container.Tell(PoisonPill.Instance);
    }

    private void HandleContainerFileMissing(ChunkContainerActor.ContainerFileMissing command)
    {
        _log.Warning("Container file {FilePath} is missing, creating a new container and retrying store operation", command.MissingFilePath);
        
        // Clearing the reference makes the retry below create a new container instead of reusing
        // the one whose file is gone.
        _chunkContainerActor = null;
        Context.Parent.Tell(new ActiveContainerChanged(null));
        
        // Retry with a new container file
        HandleStoreChunk(command.OriginalCommand);
    }

    private void HandleGenerateChunkFilepath(GenerateChunkFilepath command)
    {
        // Only paths are produced here; the chunk id is dropped and no container actor is created.
        var (_, filePath, partialDbPath) = CreateChunkFile();
        Sender.Tell(new ChunkFilePaths(filePath, partialDbPath));
    }

    private void HandleConvertPartialToFullChunkFilePath(ConvertPartialToFullChunkFilePath command)
    {
        var filePath = PartialToFullChunkFilePath(command.PartialChunkFilePath);
        Sender.Tell(new ChunkFilePaths(filePath, command.PartialChunkFilePath));
    }

    /// <summary>
    /// The resolver supplies the constructor's IServiceProvider, while actorFactory is passed in
    /// explicitly.
    /// </summary>
    public static Props Props(IDependencyResolver dependencyResolver, IActorFactory actorFactory)
    {
        return dependencyResolver.Props<StoreChunkDispatcherActor>(actorFactory);
    }

    public sealed record CloseContainer(IActorRef Container);
    public sealed record GenerateChunkFilepath();
    public sealed record ConvertPartialToFullChunkFilePath(string PartialChunkFilePath);
    public sealed record ChunkFilePaths(string FilePath, string PartialDbPath);
    /// <summary>
    /// A null DbPath means no container is active.
    /// </summary>
    public sealed record ActiveContainerChanged(string? DbPath);
}
