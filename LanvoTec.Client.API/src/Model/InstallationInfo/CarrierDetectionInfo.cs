using System;

namespace LanvoTec.Client.API.Model.InstallationInfo
{
    public class CarrierDetectionInfo
    {
        public Guid Id { get; set; }
    }
}
