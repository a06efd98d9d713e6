using System;

namespace LanvoTec.Client.API.Services.UnattendedInstallation.Dto
{
    public class ActivateUnattendedInstallationDto
    {
        public string ActivationCode { get; set; } = null!;
        public string InstallationName { get; set; } = null!;
        public Guid Password { get; set; }
    }
}
