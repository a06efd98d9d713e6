/*
 * Reply to FileComplete, carrying the server's success flag and file id.
 */
using System;
using LorriNo.Sync.Client;

namespace LorriNo.Sync.BlobTransferStatus.Services.Domain;

public class FileCompleteResult : Result<FileCompleteResult>
{
    public bool Succeeded { get; set; }
    public Guid UniqueFileId { get; set; }
}
