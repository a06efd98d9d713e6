/*
 * Holds a persisted sync task: its identifiers, revision and status fields, destination, root
 * folder, and the error reports, folders and files attached to it. Value equality covers most
 * scalar fields plus Root and the ErrorReports and Folders sets. Those sets are compared by count
 * and set difference, so order is ignored. LatestUploadedRevision, CurrentVersionId, Files,
 * Paused, IsScanningForMalware and HasReconciledWithServer take no part in equality or hashing, so
 * tasks differing only in these are equal.
 */
using LorriNo.DirectoryState.Common;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorriNo.Sync.Client.Infrastructure.Model;

public class SyncTask : IEquatable<SyncTask>
{
    public long Id { get; set; }
    public TaskType TaskType { get; set; }
    public Guid TaskId { get; set; }
    public SyncFolder? Root { get; set; }
    /// <summary>
    /// Foreign key to the root SyncFolder, filled from the row even when Root itself is not loaded.
    /// </summary>
    public Guid FolderId { get; set; }
    /// <summary>
    /// Raw integer column, unlike RevisionStateType, which is stored as a StateType name.
    /// </summary>
    public int StateType { get; set; }
    public long CurrentRevision { get; set; }
    public long LatestUploadedRevision { get; set; }
    public bool IsSyncState { get; set; }
    public int Status { get; set; }
    public StateType RevisionStateType { get; set; }
    public DestinationState DestinationState { get; set; }
    public Guid DestinationId { get; set; }
    public Guid CurrentVersionId{ get; set; }
    public ICollection<SyncErrorReport> ErrorReports { get; set; } = new List<SyncErrorReport>();
    public ICollection<SyncFolder> Folders { get; set; } = new List<SyncFolder>();
    public ICollection<SyncFile> Files { get; set; } = new List<SyncFile>();
    public bool Paused { get; set; }
    public bool IsScanningForMalware { get; set; }
    public bool HasReconciledWithServer { get; set; }

    /// <summary>
    /// The reference check lets two nulls compare equal. If only one side is null, the result is
    /// false before Equals runs.
    /// </summary>
    public static bool operator ==(SyncTask lhs, SyncTask rhs)
    {
        if (ReferenceEquals(lhs, rhs))
        {
            return true;
        }

        if (lhs is null || rhs is null)
        {
            return false;
        }

        return lhs.Equals(rhs);
    }

    public static bool operator !=(SyncTask lhs, SyncTask rhs)
    {
        return !(lhs == rhs);
    }

    public bool Equals(SyncTask? other)
    {
        if (other is null)
        {
            return false;
        }
        return Id.Equals(other.Id)
               && TaskType == other.TaskType
               && TaskId.Equals(other.TaskId)
               && Root == other.Root
               && FolderId == other.FolderId
               && StateType == other.StateType
               && CurrentRevision == other.CurrentRevision
               && IsSyncState == other.IsSyncState
               && Status == other.Status
               && RevisionStateType == other.RevisionStateType
               && DestinationState == other.DestinationState
               && DestinationId == other.DestinationId
               && ErrorReports.Count == other.ErrorReports.Count
               && !ErrorReports.Except(other.ErrorReports).Any()
               && Folders.Count == other.Folders.Count
               && !Folders.Except(other.Folders).Any()
               ;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;

        return ReferenceEquals(this, obj) || (obj is SyncTask other && Equals(other));
    }

    /// <summary>
    /// Id is not mixed in, unlike in Equals; collections contribute only their counts.
    /// </summary>
    public override int GetHashCode()
    {
        // Every hashed member is also compared by Equals, and equal Roots are either both null or
        // both set, so equal tasks always hash alike.
        var hashCode = new HashCode();
        hashCode.Add(TaskType);
        hashCode.Add(TaskId);
        hashCode.Add(Root is null);
        hashCode.Add(FolderId);
        hashCode.Add(StateType);
        hashCode.Add(CurrentRevision);
        hashCode.Add(IsSyncState);
        hashCode.Add(Status);
        hashCode.Add(RevisionStateType);
        hashCode.Add(DestinationState);
        hashCode.Add(DestinationId);
        hashCode.Add(ErrorReports.Count);
        hashCode.Add(Folders.Count);
        return hashCode.ToHashCode();
    }
}
