using System.Collections.Immutable;
using Akka.Actor;
using Akka.Event;
using LanvoTec.IO.FileSystem.Samba;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.FileHash;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Services.ReportService;
using LorriNo.Sync.Rest.v2;
using SMBLibrary;

namespace LorriNo.Sync.Client.Actors.Source.UpdateBlobStore;

/// <summary>
/// One-shot worker: stores every created or changed file in the local blob store, setting its
/// blob store file id and SHA-256 hash. A file that cannot be read becomes an error file and is
/// left out of the differences passed on, so a later scan finds it again.
/// </summary>
public sealed class UpdateBlobStoreActor : ReceiveActor
{
    private readonly ILoggingAdapter _log = Context.GetLogger();
    private readonly IStoreService _storeService;
    private readonly IFileHashService _fileHashService;
    private readonly CancellationToken _cancellationToken;

    public UpdateBlobStoreActor(IStoreService storeService, IFileHashService fileHashService, CancellationToken cancellationToken)
    {
        _storeService = storeService;
        _fileHashService = fileHashService;
        _cancellationToken = cancellationToken;
        ReceiveAsync<UpdateBlobStoreMessages.UpdateBlobStore>(HandleUpdateBlobStore);
    }

    private async Task HandleUpdateBlobStore(UpdateBlobStoreMessages.UpdateBlobStore message)
    {
        var sender = Sender;
        var self = Self;
        var context = Context;
        var stored = ImmutableArray.CreateBuilder<IStateDiff>();
        var errorFiles = ImmutableArray.CreateBuilder<ErrorFileDto>();
        try
        {
            foreach (var diff in message.Differences)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                if (diff.ChangeType == StateChange.Deleted || diff.Path.IsFolder || diff.FileInfo is null)
                {
                    stored.Add(diff);
                    continue;
                }

                try
                {
                    await Store(diff);
                    stored.Add(diff);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    _log.Warning("Storing {Path} failed: {Error}", diff.Path.FullPath, e.Message);
                    errorFiles.Add(new ErrorFileDto
                    {
                        ConfigComputedId = message.Configuration.TaskId,
                        Name = diff.Path.Name,
                        FullPath = diff.Path.FullPath,
                        Path = FileUtils.GetPathFromFullPath(diff.Path.FullPath, diff.Path.Name),
                        Size = diff.FileInfo.Size,
                        ModTime = diff.FileInfo.LastModificationTimeUtc,
                        Error = true,
                        ErrorCode = e switch
                        {
                            UnauthorizedAccessException or Samba2Exception { Status: NTStatus.STATUS_ACCESS_DENIED } => FileErrorCode.AccessDenied,
                            Samba2Exception { Status: NTStatus.STATUS_SHARING_VIOLATION } => FileErrorCode.StatusSharingViolation,
                            IOException { HResult: -2147024864 } => FileErrorCode.StatusSharingViolation,
                            _ => FileErrorCode.UnknownError
                        },
                        ErrorText = e.Message
                    });
                }
            }

            sender.Tell(new UpdateBlobStoreMessages.UpdateBlobStoreCompleted(stored.ToImmutable(), errorFiles.ToImmutable()));
        }
        catch (Exception e)
        {
            sender.Tell(new UpdateBlobStoreMessages.UpdateBlobStoreFailed(e.Message, errorFiles.ToImmutable()));
        }
        finally
        {
            // The files of one scan share its file system helper; disposing it closes the
            // connection to a share.
            foreach (var diff in message.Differences.Where(d => d.FileInfo != null))
                await diff.FileInfo.DisposeAsync();
            context.Stop(self);
        }
    }

    /// <summary>
    /// The file is copied to a temporary file first, so the hash and the stored blob are of the
    /// same content even when the file changes meanwhile.
    /// </summary>
    private async Task Store(IStateDiff diff)
    {
        var copy = new FileInfo(Path.GetTempFileName());
        try
        {
            await using (var output = copy.Open(FileMode.Truncate, FileAccess.Write))
            {
                await diff.FileInfo.ReadFile(output);
            }

            diff.FileInfo.Hash = Convert.ToHexStringLower(await _fileHashService.GetHash(copy));
            await using var input = copy.OpenRead();
            diff.FileInfo.BlobStoreFileId = await _storeService.StoreAsync(input, _cancellationToken);
        }
        finally
        {
            copy.Delete();
        }
    }
}
