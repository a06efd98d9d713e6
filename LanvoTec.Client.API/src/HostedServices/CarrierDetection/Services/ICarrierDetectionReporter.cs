namespace LanvoTec.Client.API.HostedServices.CarrierDetection.Services
{
    public interface ICarrierDetectionReporter
    {
    }

    public class CarrierDetectionReporter : ICarrierDetectionReporter
    {
    }
}
