namespace LanvoTec.Services.DigitalPlaformClient.Dto
{
    /// <summary>
    /// A service's name, its program version and the folder it runs from.
    /// </summary>
    public record ServiceVersionDto(string ServiceName, string Version, string InstallationPath);
}
