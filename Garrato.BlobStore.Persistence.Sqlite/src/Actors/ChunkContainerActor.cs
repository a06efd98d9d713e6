/*
 * Appends chunks to one container file per actor and reports where each chunk landed. The first
 * StoreChunk only ensures the folder exists. Later commands check that the file is still there; if
 * it is gone, the command is passed back to the dispatcher and the actor stops. A write returns a
 * position. For flagged hashes, that position is also written to the SQLite provider. Then either
 * ChunkStored or ChunkStoreFailed goes to the command's Sender, carrying Origin unchanged. Once a
 * returned position passes MaxContainerSize, the dispatcher is asked to close this container.
 */
using System.Data;
using Akka.Actor;
using Akka.DependencyInjection;
using Akka.Event;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using Garrato.BlobStore.Persistence.Sqlite.Services;
using Microsoft.Extensions.DependencyInjection;
using OneOf;

namespace Garrato.BlobStore.Persistence.Sqlite.Actors;

public sealed class ChunkContainerActor : ReceiveActor
{
    /// <summary>
    /// 200 MiB, which is 209,715,200 bytes. The check runs against the position a write returns, so
    /// the container closes only after such a write and can grow past this size.
    /// </summary>
    public const long MaxContainerSize = 200L * 1024 * 1024;

    public sealed record StoreChunk(
        string Hash,
        long Length,
        ReadOnlyMemory<byte> Data,
        IActorRef Origin,
        IActorRef Sender,
        bool IncreaseRefCount,
        IDbTransaction? Transaction = null)
    {
        /// <summary>
        /// If this is never set, ContainerFileMissing and CloseContainer are sent to
        /// ActorRefs.Nobody.
        /// </summary>
        public IActorRef Dispatcher { get; set; } = ActorRefs.Nobody;
        public bool IsFlaggedHash => HashingTools.IsFlaggedHash(Hash);
    }

    public sealed record ChunkStored(
        string Hash,
        string ContainerPath,
        long Position,
        long StoreLength,
        long PlainLength,
        IActorRef Origin,
        bool IncreaseRefCount,
        IDbTransaction? Transaction);

    public sealed record ChunkStoreFailed(
        string Hash,
        string ContainerPath,
        string Error,
        IActorRef Origin);

    public sealed record ContainerFileMissing(
        StoreChunk OriginalCommand,
        string MissingFilePath);

    private readonly string _filePath;
    private readonly string _dbPath;
    /// <summary>
    /// This is set true even when folder creation fails, so the next command skips folder creation
    /// and goes to the file-exists check.
    /// </summary>
    private bool _initialized;

    private readonly IServiceScope _scope;
    private readonly IFileService _fileService;
    private readonly ISqliteProvider _sqliteProvider;
    private readonly Akka.Event.ILoggingAdapter _logger = Context.GetLogger();

    public ChunkContainerActor(IServiceProvider serviceProvider, string filePath, string dbPath)
    {
        _filePath = filePath;
        _dbPath = dbPath;

        // The scope lives as long as the actor and is disposed in PostStop.
        _scope = serviceProvider.CreateScope();
        _fileService = serviceProvider.GetRequiredService<IFileService>();
        _ = serviceProvider.GetRequiredService<IBlobStorePersistence>();
        _sqliteProvider = serviceProvider.GetRequiredService<ISqliteProvider>();

        Receive<StoreChunk>(HandleStoreChunk);
    }

    protected override void PostStop()
    {
        _scope.Dispose();
    }

    private void HandleStoreChunk(StoreChunk command)
    {
        var replaceChunk = command.IsFlaggedHash;
        // A flagged hash carries one leading marker character, which is removed here. The reply
        // handlers strip it the same way.
        var hash = replaceChunk ? command.Hash[1..] : command.Hash;

        if (!_initialized)
        {
            var isError = false;

            var result = _fileService.EnsureFolderExists(_filePath);
            result.Switch(
                _ => { },
                error =>
                {
                    HandleFolderExistsError(error.Value, hash, command.Origin, command.Sender);
                    isError = true;
                });

            // This is set before the error return, so a failed first command is not retried as
            // initialization.
            _initialized = true;
            if (isError)
                return;
        }
        else if (!_fileService.FileExists(_filePath))
        {
            _logger.Warning("Container file {FilePath} no longer exists, notifying dispatcher to create a new container", _filePath);
            // The original command travels with the notice, so its data is not lost when this
            // actor stops right after.
            command.Dispatcher.Tell(new ContainerFileMissing(command, _filePath));
            Context.Stop(Self);
            return;
        }

        var writeResult = _fileService.WriteChunk(_filePath, command.Data);

        writeResult.Switch(
            position =>
            {
                if (replaceChunk)
                {
                    // This runs only for flagged hashes and before the reply is sent. It takes the
                    // same stored length (Data.Length) and plain length (command.Length) that
                    // ChunkStored reports.
                    _sqliteProvider.ReplaceChunkLocation(
                        hash,
                        _dbPath,
                        position,
                        command.Data.Length,
                        command.Length);
                }

                HandleWriteChunkSuccess(command, position);
            },
            error => HandleWriteChunkError(command, error.Value));
    }

    private void HandleFolderExistsError(string error, string hash, IActorRef origin, IActorRef replyTo)
    {
        _logger.Error("An error occurred while creating chunk file in store: {Error}", error);
        var reply = new ChunkStoreFailed(hash, _filePath, error, origin);
        // Replies to the command's reply target, as the success path does.
        replyTo.Tell(reply);
    }

    private void HandleWriteChunkSuccess(StoreChunk command, long position)
    {
        // StoreLength is the number of bytes written, and PlainLength is the caller-given Length.
        // The two can differ.
        var reply = new ChunkStored(
            command.IsFlaggedHash ? command.Hash[1..] : command.Hash,
            _dbPath,
            position,
            command.Data.Length,
            command.Length,
            command.Origin,
            command.IncreaseRefCount,
            command.Transaction);

        command.Sender.Tell(reply);

        // The reply goes out first. Only then is the close request sent for the container that has
        // just grown past the limit.
        if (position > MaxContainerSize)
            command.Dispatcher.Tell(new StoreChunkDispatcherActor.CloseContainer(Self));
    }

    private void HandleWriteChunkError(StoreChunk command, string error)
    {
        var hash = command.IsFlaggedHash ? command.Hash[1..] : command.Hash;
        _logger.Error("An error occurred while writhing chunk to file store: {Error}", error);
        var reply = new ChunkStoreFailed(hash, _filePath, error, command.Origin);
        command.Sender.Tell(reply);
    }

    /// <summary>
    /// The file and database paths are passed through the resolver as the constructor arguments
    /// that follow IServiceProvider.
    /// </summary>
    public static Props Props(IDependencyResolver dependencyResolver, string filePath, string dbPath)
        => dependencyResolver.Props<ChunkContainerActor>(filePath, dbPath);
}
