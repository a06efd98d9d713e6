/*
 * Endpoint URLs for the client's services, plus retry timing defaults of 3 seconds delay, 15
 * seconds maximum delay and 15 attempts.
 */
namespace LorriNo.Sync.Client.Options
{
    public class ConfigurationOptions
    {
        public string ShipClientUrl { get; set; }

        public string DeDupStoreUrl { get; set; }
        public string BlobTransferUrl { get; set; }
        public string BlobTransferGrpcUrl { get; set; }
        public int RetryMaxDelaySeconds { get; set; } = 15;
        public int RetryDelaySeconds { get; set; } = 3;
        public int RetryMaxAttempts { get; set; } = 15;
    }
}
