namespace LanvoTec.Client.API.Model.Config.API
{
    public class CloudConfig
    {
        public CloudEndpoint AuthenticationUrl { get; set; } = null!;
        public CloudEndpoint LiveLinkUrl { get; set; } = null!;
        public CloudEndpoint ClientApiUrl { get; set; } = null!;
        public CloudEndpoint UserPublicUrl { get; set; } = null!;
    }

    public class CloudEndpoint
    {
        public string Description { get; set; } = null!;
        public string Hostname { get; set; } = null!;
        public string Schema { get; set; } = null!;
        public int PortNumber { get; set; }
        public string Uri { get; set; } = null!;
    }
}
