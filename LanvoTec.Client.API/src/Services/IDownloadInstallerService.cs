namespace LanvoTec.Client.API.Services
{
    public interface IDownloadInstallerService
    {
    }

    public class DownloadInstallerService : IDownloadInstallerService
    {
    }
}
