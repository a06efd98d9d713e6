namespace LorriNo.Move.Client.Services.MoveServer.Dto
{
    public class PackageStateDto
    {
        public PackageTransmissionStatus InstallationStatus { get; set; }
    }
}
