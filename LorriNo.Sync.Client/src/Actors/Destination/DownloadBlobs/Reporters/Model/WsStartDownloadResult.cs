/*
 * Result of DownloadStart, holding the server-assigned download id; the parameterless constructor
 * leaves it Guid.Empty.
 */
namespace LorriNo.Sync.Client.Actors.Destination.DownloadBlobs.Reporters.Model;

public class WsStartDownloadResult : Result<WsStartDownloadResult>
{
    public WsStartDownloadResult()
    {
    }

    public WsStartDownloadResult(Guid did)
    {
        DownloadId = did;
    }
    
    public Guid DownloadId { get; }
}
