namespace LanvoTec.Client.API.Model
{
    public enum ConfigurationChangeType
    {
        Added,
        Changed,
        Deleted,
        Unknown
    }
}
