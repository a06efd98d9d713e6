/*
 * Request, completion and failure messages for reporting a resolved revision.
 */
#nullable enable

using System;
using LorriNo.Sync.Client.Common;
using System.Collections.Immutable;

namespace LorriNo.Sync.Client.Actors.Destination.ReportRevisionResolved;

public static class ReportRevisionResolvedMessages
{
    /// <summary>
    /// The request sends only a count of diff files, alongside the ids of failed blob store files.
    /// </summary>
    public sealed record ReportRevisionResolved(ISyncConfiguration Configuration, int DiffFilesCount, ImmutableArray<Guid> FailedBlobStoreFileIds);
    public sealed record ReportRevisionResolvedComplete;
    public sealed record ReportRevisionResolvedFailed;
}
