namespace LanvoTec.Client.API.Model
{
    public class ChangeInstallationDto
    {
        public string Name { get; set; } = null!;
        public string? BlobStorageLocation { get; set; }
    }
}
