namespace LanvoTec.ClientNotification
{
    public class ClientNotificationOptions
    {
        /// <summary>
        /// The name the LanvoTec client knows this service by, e.g. "LorriNo.Sync.Client".
        /// </summary>
        public string ClientName { get; set; }

        /// <summary>
        /// The client link hub, {LanvoTec client url}/clientLink.
        /// </summary>
        public string LanvoTecUrl { get; set; }

        /// <summary>
        /// The topics published as LanvoTecNotification; when empty, every topic is.
        /// </summary>
        public HashSet<string> MessageTypes { get; } = new();
    }
}
