namespace LanvoTec.Client.API.Services.InstallationInfo
{
    public interface IInstallationInfoService
    {
    }

    public class InstallationInfoService : IInstallationInfoService
    {
    }
}
