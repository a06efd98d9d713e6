using System.Collections.Immutable;
using LorriNo.DirectoryState.Common;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.DirectoryState.Common.Operations.PathParts;
using LorriNo.Sync.Client.Common.Domain;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Rest.v2;
using LorriNo.Sync.Synchronizer.Services.StateService.Domain;

namespace LorriNo.Sync.Synchronizer.Mapping;

/// <summary>
/// Maps state diffs to the Sync server's diffs and back. A file without a blob store file id travels
/// as Guid.Empty; the folders of the diffs coming back are built into one tree.
/// </summary>
public static class DiffMapper
{
    public static Diff[] ToDiffs(IEnumerable<IStateDiff> diffs) => diffs.Select(d => ToDiff(new Diff(), d)).ToArray();

    public static TransferStateDiff[] ToTransferStateDiffs(IEnumerable<TransmissionStateDiff> diffs) =>
        diffs.Select(d => ToDiff(new TransferStateDiff { UniqueFileIdentifier = d.UniqueFileIdentifier }, d)).ToArray();

    public static IEnumerable<IStateDiff> ToStateDiffs(IEnumerable<Diff> diffs)
    {
        var root = new EditableDirectoryState();
        return diffs.Select(d =>
        {
            var (path, file) = ToPath(root, d);
            return new StateDiff(d.ChangeType, path, file, TimeSpan.Zero, 0);
        }).ToList();
    }

    public static IEnumerable<TransmissionStateDiff> ToTransmissionStateDiffs(ImmutableArray<DownloadDiffInformation> diffs)
    {
        var root = new EditableDirectoryState();
        return diffs.Select(d =>
        {
            var (path, file) = ToPath(root, d);
            if (file != null)
                file.Hash = d.Hash;
            return new TransmissionStateDiff { ChangeType = d.ChangeType, Path = path, FileInfo = file, UniqueFileIdentifier = d.Id };
        }).ToList();
    }

    private static T ToDiff<T>(T diff, IStateDiff stateDiff) where T : Diff
    {
        diff.ChangeType = stateDiff.ChangeType;
        diff.IsFolder = stateDiff.Path.IsFolder;
        diff.Name = stateDiff.Path.Name;
        diff.ParentPath = stateDiff.Path.Parent?.PathParts().Select(p => p.Name).ToList() ?? [];
        diff.FileInfo = stateDiff.FileInfo == null
            ? null
            : new FileDescription
            {
                BlobStoreFileId = stateDiff.FileInfo.BlobStoreFileId ?? Guid.Empty,
                ModificationTimeUtc = stateDiff.FileInfo.LastModificationTimeUtc,
                Size = stateDiff.FileInfo.Size
            };
        return diff;
    }

    private static (IPath Path, DefaultFileState? File) ToPath(EditableDirectoryState root, Diff diff)
    {
        var folder = diff.ParentPath.Aggregate(root, (parent, name) => parent.AddOrUpdateFolder(name));
        if (diff.IsFolder)
            return (folder.AddOrUpdateFolder(diff.Name), null);

        var file = new DefaultFileState(diff.Name)
        {
            Size = diff.FileInfo?.Size ?? 0,
            LastModificationTimeUtc = diff.FileInfo?.ModificationTimeUtc ?? default,
            BlobStoreFileId = diff.FileInfo?.BlobStoreFileId is { } id && id != Guid.Empty ? id : null
        };
        folder.AddOrUpdateFile(file);
        return (file, file);
    }
}
