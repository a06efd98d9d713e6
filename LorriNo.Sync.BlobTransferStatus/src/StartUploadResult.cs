/*
 * Result of StartUpload. The factory methods each set exactly one outcome flag and leave
 * TransmissionId empty. Only a successful start carries a transmission id.
 */
using System;

namespace LorriNo.Sync.BlobTransferStatus;

public class StartUploadResult : LorriNo.Sync.Client.Result<StartUploadResult>
{
    public Guid TransmissionId { get; set; }
    public bool UploadCompleted { get; set; }

    public static StartUploadResult UploadIsCompleted()
    {
        return new StartUploadResult { UploadCompleted = true };
    }
    
    public bool IsScanning { get; set; }
    public bool IsVersionNotFound { get; set; }

    public static StartUploadResult TaskIsScanning()
    {
        return new StartUploadResult { IsScanning = true };
    }
    
    public static StartUploadResult VersionNotFound()
    {
        return new StartUploadResult { IsVersionNotFound = true };
    }
}
