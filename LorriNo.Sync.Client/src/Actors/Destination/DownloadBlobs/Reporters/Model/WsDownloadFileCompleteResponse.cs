/*
 * Marks a successful FileComplete reply; it carries no data of its own.
 */
namespace LorriNo.Sync.Client.Actors.Destination.DownloadBlobs.Reporters.Model;

public class WsDownloadFileCompleteResponse : Result<WsDownloadFileCompleteResponse>
{
    
}
