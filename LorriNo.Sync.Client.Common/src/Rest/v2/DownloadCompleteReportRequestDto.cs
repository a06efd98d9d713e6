using LorriNo.DirectoryState.Common.Operations.Diff;

namespace LorriNo.Sync.Rest.v2;

public class DownloadCompleteReportRequestDto
{
    public Guid TaskId { get; set; }
    public long Revision { get; set; }
    public ErrorDetailsDto[] Errors { get; set; } = [];
    public DateTime ClientTimeUtc { get; set; }
}

/// <summary>
/// A file or folder the destination could not bring up to date.
/// </summary>
public class ErrorDetailsDto
{
    public string Name { get; set; }
    public bool IsFolder { get; set; }
    public StateChange ChangeType { get; set; }
    public FileErrorCode FileErrorCode { get; set; }
    public string Description { get; set; }
    public List<string> ParentPath { get; set; } = [];
}
