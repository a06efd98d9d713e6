/*
 * Reads one chunk's bytes from a container file on disk when a FetchChunk message arrives, and
 * replies to the sender with either the bytes or a failure. The container path in the message is
 * resolved under the configured chunk store root before the file service reads it.
 */
using Akka.Actor;
using Akka.DependencyInjection;
using Akka.Event;
using Garrato.BlobStore.Configuration;
using Garrato.BlobStore.Persistence.Sqlite.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Garrato.BlobStore.Persistence.Sqlite.Actors;

public sealed class FetchChunkDispatcherActor : ReceiveActor
{
    /// <summary>
    /// Offset and Length select the bytes read from the container, while Hash and ChunkLength are
    /// only copied into the FetchedChunk reply.
    /// </summary>
    public sealed record FetchChunk(string ContainerPath, long Offset, int Length, int ChunkLength, string Hash);

    private readonly ILoggingAdapter _log = Logging.GetLogger(Context);
    private readonly IServiceScope _scope;
    private readonly IFileService _fileService;
    private readonly BlobStoreOptions _configuration;

    public FetchChunkDispatcherActor(IServiceProvider serviceProvider)
    {
        // The scope lives as long as the actor and is disposed in PostStop.
        _scope = serviceProvider.CreateScope();
        _fileService = serviceProvider.GetRequiredService<IFileService>();
        _configuration = serviceProvider.GetRequiredService<BlobStoreOptions>();
        
        Receive<FetchChunk>(HandleFetchChunk);
    }
    
    protected override void PostStop()
    {
        _scope.Dispose();
    }

    private void HandleFetchChunk(FetchChunk command)
    {
        // A null ChunkStorePath leaves the container path as given.
        var containerFile =
            Path.Combine(_configuration.ChunkStorePath ?? "", command.ContainerPath);
        // Forward slashes become the platform separator, so "ab/cd.dat" becomes "ab\cd.dat" on
        // Windows.
        var fullPath = containerFile.Replace('/', Path.DirectorySeparatorChar);

        var result = _fileService.GetChunk(fullPath, command.Offset, command.Length);

        // Errors are sent as Status.Failure, so an Ask caller receives them as a failed reply.
        result.Switch(
            buffer => Sender.Tell(new Commands.FetchedChunk(command.Hash, buffer, command.ChunkLength)),
            error => Sender.Tell(new Status.Failure(error)));
    }

    public static Props Props(IDependencyResolver dependencyResolver)
    {
        return dependencyResolver.Props<FetchChunkDispatcherActor>();
    }
}
