/*
 * Reply to UploadComplete. Scanning is set only for server error 451.
 */
using LorriNo.Sync.Client;

namespace LorriNo.Sync.BlobTransferStatus.Services.Domain;

public class UploadCompleteResult : Result<UploadCompleteResult>
{
    public bool IsScanningForMalware { get; set; }
    public bool Succeeded { get; set; }
}
