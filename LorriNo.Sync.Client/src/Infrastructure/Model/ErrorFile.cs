/*
 * Entity holding one failed file, with its path, size, modification time, error code and error
 * text.
 */
using LorriNo.Sync.Rest.v2;

namespace LorriNo.Sync.Client.Infrastructure.Model;

public class ErrorFile
{
    public int Id { get; set; }

    public Guid ConfigComputedId { get; set; }

    public string Name { get; set; }

    public string FullPath { get; set; }

    public long Size { get; set; }

    public DateTime ModTime { get; set; }

    public FileErrorCode ErrorCode { get; set; }

    public string ErrorText { get; set; }
}
