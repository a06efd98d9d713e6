using LanvoTec.Client.API.Model;
using LanvoTec.Client.API.Model.InstallationInfo;
using MediatR;

namespace LanvoTec.Client.API.Infrastructure.Messages
{
    public class CarrierDetectionConfigurationMessage : INotification
    {
        public CarrierDetectionConfigurationMessage(ConfigurationChangeType changeType, CarrierDetectionInfo carrierDetection)
        {
            ChangeType = changeType;
            CarrierDetection = carrierDetection;
        }

        public ConfigurationChangeType ChangeType { get; }
        public CarrierDetectionInfo CarrierDetection { get; }
    }
}
