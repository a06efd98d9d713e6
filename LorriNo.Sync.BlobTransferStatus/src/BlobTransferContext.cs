/*
 * Holds the state shared by the handlers of one blob-transfer run: the reporter used to talk to
 * the server, the sync job description being uploaded, and the transmission id.
 */
using System;
using LorriNo.Sync.Client;
using LorriNo.Sync.Client.Common.Domain;
using LorriNo.Sync.BlobTransferStatus.Services;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.BlobTransferStatus;

public class BlobTransferContext : LanvoTec.Patterns.Chain.ChainContext
{
	public BlobTransferContext(IUploadReporter _uploadReporter, ILogger logger) : base(logger)
	{
		UploadReporter = _uploadReporter;
	}
    
    public IUploadReporter UploadReporter { get; }
    
    /// <summary>
    /// Starts as null and must be assigned by an earlier handler before any later handler reads it.
    /// </summary>
    public SyncJobDescription Item { get; set; } = null!;
    public Guid TransmissionId { get; set; }
}
