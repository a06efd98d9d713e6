/*
 * Defines the request, completion and failure messages of one error-reporting exchange, as
 * immutable sealed records.
 */
#nullable enable

using LorriNo.Sync.Client.Common;
using System.Collections.Immutable;

namespace LorriNo.Sync.Client.Actors.Destination.ReportError;

public static class ReportErrorActorMessages
{
    public sealed record ReportError(ISyncConfiguration Configuration, long RevisionNumber, ImmutableArray<FolderStateWriterResult> UpdateDestinationFolderResults);
    public sealed record ReportErrorComplete;
    /// <summary>
    /// The failure reply carries its reason as text.
    /// </summary>
    public sealed record ReportErrorFailed(string Error);
}
