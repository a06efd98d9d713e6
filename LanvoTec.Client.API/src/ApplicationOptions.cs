namespace LanvoTec.Client.API
{
    /// <summary>
    /// Bound from the root of the configuration.
    /// </summary>
    public class ApplicationOptions
    {
        public string DatabaseName { get; set; } = "LanvoTecClient.db";
        public int? KeyRotationIntervalInDays { get; set; }
    }
}
