/*
 * Extends the REST Diff type with a downloaded flag, a hash string and an id.
 */
using LorriNo.Sync.Rest.v2;
namespace LorriNo.Sync.Client.Stores;

public class DownloadDiffInformation : Diff
{
    public bool IsDownloaded { get; set; }
    public string Hash { get; set; }
    public Guid Id { get; set; }
}
