/*
 * Declares storage of synchronization error reports, grouped by task, state type and revision
 * number.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorriNo.Sync.Client.Services.Revision;
using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Stores;

public interface IStateErrorReportStore
{
    /// <summary>
    /// Reads reports without naming a revision; the overload below selects one by revision number.
    /// </summary>
    IAsyncEnumerable<SynchronizeErrorReport> GetLastErrorReport(Guid taskId, StateType stateType);

    IAsyncEnumerable<SynchronizeErrorReport> GetLastErrorReport(Guid taskId, StateType stateType, long revisionNo);

    /// <summary>
    /// Writes the reports under this task, state type and revision.
    /// </summary>
    Task SetLastErrorReport(Guid taskId, StateType stateType, long revisionNo, IEnumerable<SynchronizeErrorReport> exceptions);
}
