namespace LanvoTec.Client.API.Services
{
    public interface ILanvoTecServiceVersion
    {
    }

    public class FileLanvoTecServiceVersion : ILanvoTecServiceVersion
    {
    }
}
