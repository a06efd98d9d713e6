/*
 * Carries the per-file state through the file-upload handlers: the shared reporter, the
 * transmission id, the sync-state entry being uploaded, and the last progress report.
 */
using System;
using LorriNo.Sync.Client;
using LorriNo.Sync.Client.Common.Domain;
using LorriNo.Sync.BlobTransferStatus.Services;
using LanvoTec.Patterns.Chain;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.BlobTransferStatus.Handlers;

public class FileUploadContext : ChainContext
{
    /// <summary>
    /// A new id for each context. It is sent to the server as UniqueFileId in FileComplete.
    /// </summary>
    public Guid UniqueId { get; } = Guid.NewGuid();

    public FileUploadContext(IUploadReporter uploadReporter, Guid transmissionId,
        SyncStateEntity blob, ILogger logger) : base(logger)
    {
        UploadReporter = uploadReporter;
        TransmissionId = transmissionId;
		Blob = blob;
    }

    public Guid TransmissionId { get; }
    public SyncStateEntity Blob { get; }
    public IUploadReporter UploadReporter { get; }
    /// <summary>
    /// Must be set before EndFileUploadHandler runs, because that handler reads
    /// LastReport.BytesTransferred.
    /// </summary>
    public Garrato.BlobStore.SyncReport LastReport { get; set; } = null!;
}
