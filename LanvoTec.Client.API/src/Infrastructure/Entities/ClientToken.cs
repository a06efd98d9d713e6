using System.Text.Json.Serialization;

namespace LanvoTec.Client.API.Infrastructure.Entities
{
    /// <summary>
    /// The identity server's token response.
    /// </summary>
    public class ClientToken
    {
        [JsonPropertyName("access_token")]
        public string ReferenceToken { get; set; } = null!;

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
