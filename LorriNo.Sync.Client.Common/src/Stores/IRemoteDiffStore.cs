/*
 * Declares per-task storage of remote diffs: they are stored, streamed back as download
 * information, marked downloaded file by file, and cleared.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorriNo.Sync.Rest.v2;

namespace LorriNo.Sync.Client.Stores;

public interface IRemoteDiffStore
{
    Task ClearDiffForTask(Guid taskId);
    IAsyncEnumerable<DownloadDiffInformation> LoadDiff(Guid taskId);
    Task StoreDiff(Guid taskId, IEnumerable<Diff> diffs);
    Task MarkAsDownloaded(Guid taskId, Diff file);
}
