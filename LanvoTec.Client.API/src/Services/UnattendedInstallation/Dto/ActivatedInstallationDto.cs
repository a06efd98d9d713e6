using System;

namespace LanvoTec.Client.API.Services.UnattendedInstallation.Dto
{
    /// <summary>
    /// The cloud's answer to an activation: the installation and the identity it logs in with.
    /// </summary>
    public class ActivatedInstallationDto
    {
        public Guid InstallationId { get; set; }
        public string Name { get; set; } = null!;
        public Guid Username { get; set; }
    }
}
