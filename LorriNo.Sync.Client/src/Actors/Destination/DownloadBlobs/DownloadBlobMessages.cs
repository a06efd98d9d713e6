/*
 * A single-blob download request names the task, the download and the file's difference record;
 * the reply is either an empty completion or a failure with an error string.
 */
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores;

namespace LorriNo.Sync.Client.Actors.Destination.DownloadBlobs;

public static class DownloadBlobMessages
{
    public sealed record DownloadBlob(
        Guid TaskId,
        Guid DownloadId,
        DownloadDiffInformation File);
    
    public sealed record DownloadBlobComplete();
    public sealed record DownloadBlobFailed(string Error);
}
