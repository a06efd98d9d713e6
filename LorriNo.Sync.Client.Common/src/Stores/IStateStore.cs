using System;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorriNo.DirectoryState.Common;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Stores;

public interface IStateStore
{
    /// <summary>
    /// The diffs are applied on top of the stored state, so they must be relative to the state as
    /// currently persisted. ReplaceState covers the case where that chain cannot be trusted.
    /// </summary>
    Task UpdateState(
        IEnumerable<IStateDiff> stateDiff,
        Guid taskId,
        StateType stateType,
        long revision,
        Guid versionId,
        RevisionsStatus status,
        Guid destinationId,
        Dictionary<string, string>? tableLookup = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Atomically replaces all state tables for the given task with the contents
    /// of <paramref name="source"/>. Existing rows in <c>file_*</c>,
    /// <c>folder_*</c> and their related tables are dropped and rebuilt
    /// inside a single database transaction. On failure, the original state
    /// is left untouched. Intended for snapshot recovery paths, where the
    /// in-memory diff chain may have been clobbered (e.g. by an aborted run)
    /// and updates relative to that chain would land on top of unrelated
    /// paths and produce a corrupt state.
    /// </summary>
    Task ReplaceState(
        Guid taskId,
        StateType stateType,
        IDirectoryState source,
        long revision,
        Guid versionId,
        RevisionsStatus status,
        Guid destinationId,
        Dictionary<string, string>? tableLookup = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Set fetchFolderState to false to load the state without its folder rows.
    /// </summary>
    Task<StateInformation> GetCurrentState(
        Guid taskId,
        StateType stateType,
        Dictionary<string, string>? tableLookup = null,
        CancellationToken cancellationToken = default,
        bool fetchFolderState = true);

    Task DeleteState(Guid taskId, StateType stateType);

    /// <summary>
    /// Returns the backup diff for the task at the given revision as a string.
    /// </summary>
    Task<string> GetBackupDiff(Guid taskId, long revision);

    /// <summary>
    /// Removes the local snapshot diff JSON file (<state-*.json>) for the given
    /// task. The file is created/flushed by <c>CreateRemoteSnapshotEntity</c>
    /// during the snapshot pipeline, and also created by the DownloadDiffInformation
    /// step on every processed revision. Used to clean up after the snapshot
    /// is fully synchronised, since the diff is not needed once the local state
    /// matches our belief about the remote. Idempotent — returns <c>false</c>
    /// if the file did not exist.
    /// </summary>
    Task<bool> RemoveBackupDiff(Guid taskId);

    /// <summary>
    /// Acts on all tasks, since no task id is taken.
    /// </summary>
    Task DeleteAllMaintenanceTopKeyExternalKeys(CancellationToken cancellationToken);

    /// <summary>
    /// Applies to every file row. The list overload only changes the given file ids.
    /// </summary>
    Task SetAllFilesCleanupProcessedTo(bool newCleanupProcessedValue, CancellationToken cancellationToken);

    Task SetFilesCleanupProcessedTo(IList<Guid> fileIds, bool newCleanupProcessedValue, CancellationToken cancellationToken);

    /// <summary>
    /// Removes file rows for the given task whose <c>blob_store_file_id</c>
    /// is NULL. Folders are kept because they have no blob store representation
    /// by design; only files without a blob store reference are stale leftovers
    /// from earlier sync runs that are now skewing reconciliation against the
    /// server. Returns the number of rows deleted.
    /// </summary>
    Task<int> RemoveFilesWithoutBlobStoreFileId(Guid taskId, StateType stateType, CancellationToken cancellationToken);

    /// <summary>
    /// Stores the computed diff from a transfer operation so it can be applied
    /// atomically later when CommitTransferDiff is called. This allows the diff
    /// to be persisted to be available after process restarts.
    /// </summary>
    Task StoreTransferDiff(Guid taskId, IEnumerable<IStateDiff> diffs, long revision, Guid versionId);

    /// <summary>
    /// Applies the stored transfer diff atomically (within a transaction) and
    /// clears the stored diff. This ensures that the local state is only updated
    /// after all sync fences have been successfully sent.
    /// </summary>
    Task CommitTransferDiff(Guid taskId);

    /// <summary>
    /// Discards the stored transfer diff without applying it.
    /// Called when a transfer fails so that the diff is not re-applied on retry.
    /// </summary>
    Task<bool> DiscardTransferDiff(Guid taskId);

    /// <summary>
    /// Checks whether a transfer diff is pending (stored but not yet committed).
    /// </summary>
    Task<bool> HasTransferDiff(Guid taskId);

    /// <summary>
    /// Gets the VersionId of the pending transfer diff without loading the full diff graph.
    /// </summary>
    Task<Guid?> GetTransferDiffVersionId(Guid taskId);

    /// <summary>
    /// Stores metadata for files whose blob upload succeeded but whose metadata
    /// sync response failed, so the metadata diff can be replayed on retry.
    /// </summary>
    Task StorePendingMetadata(Guid taskId, Guid stateId, IEnumerable<IStateDiff> diffs);

    /// <summary>
    /// Retrieves pending metadata if available (stored after a previous metadata
    /// sync failure). Returns <c>null</c> when nothing is pending.
    /// </summary>
    Task<PendingMetadataResult?> GetPendingMetadata(Guid taskId);

    /// <summary>
    /// Deletes the pending metadata row after a successful metadata sync replay.
    /// </summary>
    Task DeletePendingMetadata(Guid taskId);

    /// <summary>
    /// Returns true when the given state has rows that break a hard
    /// foreign-key invariant — concretely, file rows pointing at a folder
    /// that is missing from <c>folder_external_key</c>. Such rows can crash
    /// diff generation, so the diff generator surfaces them as corruption rather than
    /// retry. Quorum mismatches are handled elsewhere with a
    /// gentler retry budget; this method specifically detects state that
    /// will not heal on its own.
    /// </summary>
    Task<bool> HasStateCorruption(Guid taskId, StateType stateType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records whether this task's state has been reconciled with the server.
    /// </summary>
    Task SetReconciledWithServer(Guid taskId, bool value, CancellationToken cancellationToken = default);

    /// <summary>
    /// A stored settings object of the given type; a new one when none was written.
    /// </summary>
    T Read<T>() where T : new();

    void Write<T>(T value);
}
