using System;
using System.Threading.Tasks;
using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Stores;

/// <summary>
/// Zero is Unknown, so an unset or defaulted value never reads as NotStarted.
/// </summary>
public enum RevisionsStatus {
    Unknown    = 0,
    NotStarted = 1,
    /// The start command has been sent and is currently being processed.
    Started    = 2,
    Finished   = 3,
    Halted     = 4,
    Confirmed  = 5,
    ManualReplace = 6,
    SucceededAndAvailable = 7,
    InSync     = 8,
}

public interface IStateRevisionStore
{
    /// <summary>
    /// The revision number and its status are returned together, so a caller sees whether the
    /// current revision is still Started or already Finished.
    /// </summary>
    Task<(long RevisionNo, RevisionsStatus Status)> GetCurrentRevision(Guid taskId, StateType stateType);
}
