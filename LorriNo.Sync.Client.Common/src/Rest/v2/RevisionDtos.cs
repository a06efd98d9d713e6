namespace LorriNo.Sync.Rest.v2;

/// <summary>
/// Asks for the changes of a task from the given revision up to the server's current one.
/// </summary>
public class RevisionRequestDto
{
    public Guid TaskId { get; set; }
    public long Revision { get; set; }
}

public class RevisionResponseDto
{
    public long Revision { get; set; }
    public Guid DestinationId { get; set; }
    public Diff[] Diffs { get; set; } = [];
}

/// <summary>
/// The metadata of a new source state; the server answers with the revision it becomes.
/// </summary>
public class TransferStateRequestDto
{
    public Guid TaskId { get; set; }
    public Guid StateId { get; set; }
    public TransferStateDiff[] Diffs { get; set; } = [];
}

public class TransferStateDiff : Diff
{
    public Guid UniqueFileIdentifier { get; set; }
}

public class TransferStateResponseDto
{
    public long Revision { get; set; }
    public Guid VersionId { get; set; }
}
