namespace LanvoTec.Client.Common
{
    /// <summary>
    /// The client link hub of the LanvoTec client: a service connects to {url}/clientLink?clientName={name}
    /// and the hub addresses it by that name.
    /// </summary>
    public static class ClientLink
    {
        public const string ClientNameQueryKey = "clientName";
    }
}
